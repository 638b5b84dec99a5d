/*
 * Per-user notification with title, message, module, type and optional ClaveDedupe; the read and
 * archived flags each pair with a nullable UTC time. FechaCreacion has no default, so whoever
 * creates one must set it.
 */
namespace PRIBEREN.Data.Entities;

public class Notificacion
{
    public long NotificacionId { get; set; }
    public int UsuarioId { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string Modulo { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string? ClaveDedupe { get; set; }
    public bool Leida { get; set; }
    public bool Archivada { get; set; }
    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaLecturaUtc { get; set; }
    public DateTime? FechaArchivadaUtc { get; set; }
    public DateTime? FechaExpiracionUtc { get; set; }
}
