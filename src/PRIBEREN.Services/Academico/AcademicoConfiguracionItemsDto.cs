/*
 * Carries academic setup data between the service and its callers as plain values. Periods,
 * levels, grades, sections and subjects travel as DTOs that are identified by text codes, with
 * related items named by text rather than by key. Every status is a free string.
 */
namespace PRIBEREN.Services;

public class AcademicoPeriodoDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Estado is text, and the tests read values such as "Activo" and "Cerrado" from it.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
}

public class AcademicoNivelDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Descripcion is nullable here, while the matching WPF item uses a non-null string.
    /// </summary>
    public string? Descripcion { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class AcademicoGradoDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Capacidad { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class AcademicoSeccionDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Grado { get; set; } = string.Empty;
    /// <summary>
    /// GradoCodigo travels beside the grade name, because names can repeat across levels; the tests
    /// expect a section to land on the grade whose code was chosen.
    /// </summary>
    public string GradoCodigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Aula { get; set; } = string.Empty;
    public int Capacidad { get; set; }
}

public class AcademicoMateriaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    /// <summary>
    /// Weekly hours are a whole number, and no range is enforced here.
    /// </summary>
    public int HorasSemanales { get; set; }
    public string Estado { get; set; } = string.Empty;
}
