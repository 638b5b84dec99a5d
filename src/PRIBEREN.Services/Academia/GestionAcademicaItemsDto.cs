/*
 * Flat display rows for academic management lists: schedules, teacher assignments, teaching loads,
 * planning, competencies, evaluations and grading scales. Each row is keyed only by a Codigo
 * string and carries related entities such as grade, subject or teacher as ready text rather than
 * ids, with a textual Estado.
 */
namespace PRIBEREN.Services;

public class GestionHorarioDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public string Docente { get; set; } = string.Empty;
    public string Dia { get; set; } = string.Empty;
    /// <summary>
    /// Hora is a string rather than a time type, so it holds whatever text the producer formats.
    /// </summary>
    public string Hora { get; set; } = string.Empty;
    public string Aula { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class GestionAsignacionDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Docente { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    public string AnoEscolar { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class GestionCargaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Docente { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    /// <summary>
    /// Integer hour count per week; zero when unset.
    /// </summary>
    public int HorasSemanales { get; set; }
    public string Periodo { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

/// <summary>
/// Planning rows carry only a code and a status.
/// </summary>
public class GestionPlanificacionDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class GestionCompetenciaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class GestionEvaluacionDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Valor is decimal, so weights or scores keep exact fractional values.
    /// </summary>
    public decimal Valor { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class GestionEscalaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Literal { get; set; } = string.Empty;
    /// <summary>
    /// Desde and Hasta give the decimal score range paired with Literal and Resultado.
    /// </summary>
    public decimal Desde { get; set; }
    public decimal Hasta { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}
