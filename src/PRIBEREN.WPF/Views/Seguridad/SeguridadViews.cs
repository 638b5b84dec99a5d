/*
 * Display rows for the security screens: users, roles, permissions, access log entries and audit
 * entries. All text defaults to empty. The two log classes use long ids. AccesoSistemaView carries
 * both a DateTime FechaAcceso and a text Fecha, while AuditoriaSistemaView has only the text form.
 * Last access on the user is also kept as text.
 */
namespace PRIBEREN.WPF.Views.Seguridad;

public class UsuarioSistemaView
{
    public int UsuarioId { get; set; }
    public string NombreCompleto { get; set; } = string.Empty;
    public string UsuarioLogin { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    public string Rol { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string UltimoAcceso { get; set; } = string.Empty;
    /// <summary>
    /// Flag carried with the user row; this class does not act on it.
    /// </summary>
    public bool RequiereCambioPassword { get; set; }
}

public class RolSistemaView
{
    public int RolId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class PermisoSistemaView
{
    public int PermisoId { get; set; }
    public string Modulo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
}

public class AccesoSistemaView
{
    /// <summary>
    /// Long instead of int for the access and audit ids, so these logs can exceed the int range.
    /// </summary>
    public long AccesoId { get; set; }
    public string Usuario { get; set; } = string.Empty;
    /// <summary>
    /// FechaAcceso keeps the real timestamp for date logic or sorting, while Fecha holds the text
    /// shown. Nothing here keeps the two in step.
    /// </summary>
    public DateTime FechaAcceso { get; set; }
    public string Fecha { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    public string Equipo { get; set; } = string.Empty;
    public string Resultado { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}

public class AuditoriaSistemaView
{
    public long AuditoriaId { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Accion { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string Nivel { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
}
