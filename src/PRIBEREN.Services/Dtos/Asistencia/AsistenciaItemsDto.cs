/*
 * Plain data shapes for attendance listings: a per-student record, a per-course tally, and rows
 * for tardiness, absences, justifications and reports. They hold no logic. Every string property
 * starts as an empty string, so a newly built row never holds null text. DateTime properties stay
 * at DateTime.MinValue until they are set.
 */
namespace PRIBEREN.Services;

public class AsistenciaRegistroDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Sexo { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

/// <summary>
/// Per-course totals. Nothing in the type ties Presentes, Ausentes and Tardanzas to Total, so
/// whoever fills it must keep the counts consistent.
/// </summary>
public class AsistenciaCursoDto
{
    public string Curso { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Presentes { get; set; }
    public int Ausentes { get; set; }
    public int Tardanzas { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class AsistenciaTardanzaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    /// <summary>
    /// The arrival time is kept as text, apart from the Fecha date, so this type enforces no time
    /// format.
    /// </summary>
    public string HoraLlegada { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class AsistenciaAusenciaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
}

/// <summary>
/// Justification row. Tipo and Estado are free text, and this type checks no allowed values.
/// </summary>
public class AsistenciaJustificacionDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}

public class AsistenciaReporteDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
}
