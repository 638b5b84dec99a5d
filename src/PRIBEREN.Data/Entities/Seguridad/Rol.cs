/*
 * Role record: a name, optional description, active flag defaulting to true, UTC creation time,
 * and its RolPermiso links.
 */
namespace PRIBEREN.Data.Entities;

public class Rol
{
    public int RolId { get; set; }
    public string NombreRol { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;

    public ICollection<RolPermiso> RolPermisos { get; set; } = new List<RolPermiso>();
}
