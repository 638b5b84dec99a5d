/*
 * Describes an institution with an optional tax id and contact data. New institutions start active
 * with a UTC creation stamp.
 */
namespace PRIBEREN.Data.Entities;

public class Institucion
{
    public int InstitucionId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? RNC { get; set; }
    public string? Telefono { get; set; }
    public string? Correo { get; set; }
    public string? Direccion { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
}
