/*
 * Holds a teacher's identity, contact data and status. Only Cedula, Telefono, Correo, Direccion
 * and TituloAcademico may be null.
 */
namespace PRIBEREN.Data.Entities;

public class Docente
{
    public int DocenteId { get; set; }
    public string CodigoDocente { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Cedula { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public string? Direccion { get; set; }
    public string? TituloAcademico { get; set; }
    public string Especialidad { get; set; } = string.Empty;
    public string Estado { get; set; } = "Activo";
    public bool Activo { get; set; } = true;
    /// <summary>
    /// Both defaults are taken when the object is created: Today gives midnight of that local day,
    /// and Now gives the full local time. Values read from the database replace both.
    /// </summary>
    public DateTime FechaIngreso { get; set; } = DateTime.Today;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
}
