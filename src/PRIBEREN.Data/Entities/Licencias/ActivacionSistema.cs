/*
 * Stores one machine's activation record: its trial window, license type, the serial and date of
 * activation, expiry, state and a signature string.
 */
namespace PRIBEREN.Data.Entities;

public class ActivacionSistema
{
    public int ActivacionId { get; set; }
    public string EquipoId { get; set; } = string.Empty;
    public string MachineKey { get; set; } = string.Empty;
    public DateTime TrialInicio { get; set; }
    public DateTime TrialFin { get; set; }
    public string TipoLicencia { get; set; } = string.Empty;
    public string? SerialActivado { get; set; }
    public DateTime? FechaActivacion { get; set; }
    public DateTime FechaExpiracion { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// FechaUltimaValidacion defaults to UTC construction time and VersionEsquema defaults to 1.
    /// The trial and expiry dates have no default.
    /// </summary>
    public DateTime FechaUltimaValidacion { get; set; } = DateTime.UtcNow;
    public string FirmaActivacion { get; set; } = string.Empty;
    public int VersionEsquema { get; set; } = 1;
}
