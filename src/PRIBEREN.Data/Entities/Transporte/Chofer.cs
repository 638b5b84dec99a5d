/*
 * Driver record: full name, optional license and phone, active by default.
 */
namespace PRIBEREN.Data.Entities;

public class Chofer
{
    public int ChoferId { get; set; }
    public string NombreCompleto { get; set; } = string.Empty;
    public string? Licencia { get; set; }
    public string? Telefono { get; set; }
    public bool Activo { get; set; } = true;
}
