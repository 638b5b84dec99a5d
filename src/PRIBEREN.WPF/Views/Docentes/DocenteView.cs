/*
 * Display row for a teacher, with contact, subject and academic-title fields as plain strings. It
 * is created with Estado already set to Activo.
 */
namespace PRIBEREN.WPF.Views.Docentes;

public class DocenteView
{
    public int DocenteId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Cedula { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public string Direccion { get; set; } = string.Empty;
    public string TituloAcademico { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Activo, so an instance built without setting Estado still shows as active.
    /// </summary>
    public string Estado { get; set; } = "Activo";
}
