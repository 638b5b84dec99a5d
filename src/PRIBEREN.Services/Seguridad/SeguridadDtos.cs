/*
 * Plain data carriers for the security area: users, roles, permissions, role–permission
 * assignments, access attempts and audit entries. Each is a mutable class with no behaviour, and
 * its string properties start as empty strings, not null, so display and export code can read them
 * without null checks. The links between them go through the id fields, which sit next to display
 * names.
 */
namespace PRIBEREN.Services.Seguridad;

public sealed class UsuarioSeguridadDto
{
    public int UsuarioId { get; set; }
    public string NombreCompleto { get; set; } = string.Empty;
    public string UsuarioLogin { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string Rol { get; set; } = string.Empty;
    public bool Activo { get; set; }
    public bool Bloqueado { get; set; }
    /// <summary>
    /// Nullable, unlike the other dates in these carriers, so a missing value can be told apart
    /// from a real timestamp.
    /// </summary>
    public DateTime? UltimoAcceso { get; set; }
    public bool RequiereCambioPassword { get; set; }
}

public sealed class RolSeguridadDto
{
    public int RolId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }
}

public sealed class PermisoSeguridadDto
{
    public int PermisoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public bool Activo { get; set; }
}

public sealed class RolPermisoSeguridadDto
{
    public int RolPermisoId { get; set; }
    public int RolId { get; set; }
    public string NombreRol { get; set; } = string.Empty;
    public int PermisoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string NombrePermiso { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public DateTime FechaAsignacion { get; set; }
    /// <summary>
    /// Both active flags are copied into the assignment, so a consumer can see that an assignment
    /// points to an inactive role or permission without another lookup.
    /// </summary>
    public bool RolActivo { get; set; }
    public bool PermisoActivo { get; set; }
}

public sealed class AccesoSeguridadDto
{
    /// <summary>
    /// Typed long, unlike the int ids of users, roles and permissions.
    /// </summary>
    public long AccesoId { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string IP { get; set; } = string.Empty;
    public string Equipo { get; set; } = string.Empty;
    public string Resultado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}

public sealed class AuditoriaSeguridadDto
{
    public long AuditoriaId { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Accion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Nivel { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}
