/*
 * Row shapes for HR control: an employee picker item, plus attendance, permission, leave,
 * vacation, sanction and evaluation rows. Each row carries its own id, the EmpleadoId, and the
 * employee's name as flattened text, so lists need no join. Strings default to empty.
 */
namespace PRIBEREN.Services;

/// <summary>
/// Minimal pair of id and display name.
/// </summary>
public class RRHHEmpleadoComboDto
{
    public int EmpleadoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
}

public class RRHHAsistenciaControlDto
{
    public int AsistenciaId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Entry and exit times are text, so this type cannot compute worked hours. HorasExtras is a
    /// decimal supplied separately.
    /// </summary>
    public string HoraEntrada { get; set; } = string.Empty;
    public string HoraSalida { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public decimal HorasExtras { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHPermisoControlDto
{
    public int PermisoId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoPermiso { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Hours are decimal, so fractions such as 1.5 are allowed.
    /// </summary>
    public decimal Horas { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
}

public class RRHHLicenciaControlDto
{
    public int LicenciaId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoLicencia { get; set; } = string.Empty;
    /// <summary>
    /// Start and end dates are not checked against each other here, so an end before the start is
    /// not rejected.
    /// </summary>
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHVacacionControlDto
{
    public int VacacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHSancionControlDto
{
    public int SancionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoFalta { get; set; } = string.Empty;
    public string TipoSancion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHEvaluacionControlDto
{
    public int EvaluacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Puntuacion is an int with no enforced range, and Resultado is separate text. The score and
    /// the result can disagree unless the producer keeps them aligned.
    /// </summary>
    public int Puntuacion { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
