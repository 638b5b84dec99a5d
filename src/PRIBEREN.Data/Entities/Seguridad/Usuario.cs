/*
 * User account record: login name, password hash, optional institution and email, and status
 * fields for active, blocked, failed attempt count, optional blocked-until time, password change
 * flag, master account flag and last access. FechaCreacion defaults to UTC now, and UsuarioRoles
 * starts empty rather than null.
 */
namespace PRIBEREN.Data.Entities;

public class Usuario
{
    public int UsuarioId { get; set; }
    public int? InstitucionId { get; set; }
    public string NombreCompleto { get; set; } = string.Empty;
    public string UsuarioLogin { get; set; } = string.Empty;
    public string? Correo { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;
    public bool Bloqueado { get; set; }
    public int IntentosFallidos { get; set; }
    public DateTime? BloqueadoHasta { get; set; }
    public bool RequiereCambioPassword { get; set; }
    public bool EsCuentaMaestra { get; set; }
    public DateTime? UltimoAcceso { get; set; }
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;

    public ICollection<UsuarioRol> UsuarioRoles { get; set; } = new List<UsuarioRol>();
}
