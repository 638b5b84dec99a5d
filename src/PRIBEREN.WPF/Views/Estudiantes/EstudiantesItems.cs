/*
 * Row types for the student views: the main student row, tutors, documents, academic history,
 * status and reports. Only the main row carries a numeric EstudianteId, and the document and
 * report rows hold their date as text already formatted by whoever fills them.
 */
namespace PRIBEREN.WPF.Views.Estudiantes;

public class EstudianteEnterpriseView
{
    public int EstudianteId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Sexo { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public string Tutor { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class TutorEstudianteItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Tutor { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class DocumentoEstudianteItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    /// <summary>
    /// A string, not a DateTime, so the grid shows whatever text was assigned and sorts it
    /// alphabetically rather than by date.
    /// </summary>
    public string Fecha { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class HistorialAcademicoEstudianteItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    /// <summary>
    /// Raw decimal with no formatted companion, so display precision depends on the binding.
    /// </summary>
    public decimal Promedio { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public class EstadoEstudianteItem
{
    public string Codigo { get; set; } = string.Empty;
    /// <summary>
    /// A single full-name field, unlike the main row, which splits Nombres and Apellidos.
    /// </summary>
    public string NombreCompleto { get; set; } = string.Empty;
    public string Curso { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class ReporteEstudianteItem
{
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    /// <summary>
    /// Stored as text like the document row, so ordering follows string comparison.
    /// </summary>
    public string Fecha { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}
