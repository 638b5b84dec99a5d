/*
 * Link row joining a RolId to a PermisoId, stamped with a UTC assignment time, with an optional
 * Permiso.
 */
namespace PRIBEREN.Data.Entities;

public class RolPermiso
{
    public int RolPermisoId { get; set; }
    public int RolId { get; set; }
    public int PermisoId { get; set; }
    public DateTime FechaAsignacion { get; set; } = DateTime.UtcNow;

    public Permiso? Permiso { get; set; }
}
