/*
 * Links a user to a role by ids, with UTC assignment time.
 */
namespace PRIBEREN.Data.Entities;

public class UsuarioRol
{
    public int UsuarioId { get; set; }
    public int RolId { get; set; }
    public DateTime FechaAsignacion { get; set; } = DateTime.UtcNow;

    public Rol? Rol { get; set; }
}
