/*
 * Defines a permission by code and name within a module, with an optional description; new
 * permissions start active.
 */
namespace PRIBEREN.Data.Entities;

public class Permiso
{
    public int PermisoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string NombrePermiso { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
}
