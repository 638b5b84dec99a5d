/*
 * Records an applied schema version with a text fingerprint and a UTC application time.
 */
namespace PRIBEREN.Data.Entities;

public class EsquemaVersion
{
    public int EsquemaVersionId { get; set; }
    public string Version { get; set; } = string.Empty;
    public DateTime FechaAplicacionUtc { get; set; } = DateTime.UtcNow;
    public string Huella { get; set; } = string.Empty;
}
