/*
 * Records one audit entry: user, module, action, affected table and record id, old and new values
 * as text, and the IP address and machine name.
 */
namespace PRIBEREN.Data.Entities;

public class AuditoriaSistema
{
    public long AuditoriaId { get; set; }
    public int? UsuarioId { get; set; }
    public string Modulo { get; set; } = string.Empty;
    public string Accion { get; set; } = string.Empty;
    public string? TablaAfectada { get; set; }
    public string? RegistroId { get; set; }
    public string? ValorAnterior { get; set; }
    public string? ValorNuevo { get; set; }
    public string? IpAddress { get; set; }
    public string? Equipo { get; set; }
    /// <summary>
    /// Fecha has no default, so callers must set it. RegistroId is text, so keys of any type fit.
    /// </summary>
    public DateTime Fecha { get; set; }

    public Usuario? Usuario { get; set; }
}
