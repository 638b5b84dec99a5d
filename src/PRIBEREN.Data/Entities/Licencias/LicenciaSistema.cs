/*
 * Stores a license: type, serial, optional signature and serial hash, key and payload identifiers,
 * activation and expiry dates, state, machine, and the activating and creating users.
 */
namespace PRIBEREN.Data.Entities;

public class LicenciaSistema
{
    public int LicenciaId { get; set; }
    public string TipoLicencia { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string? FirmaDigital { get; set; }
    public string? SerialHash { get; set; }
    public string? LicenseKeyId { get; set; }
    public string? PayloadLicenseId { get; set; }
    public DateTime? FechaActivacion { get; set; }
    /// <summary>
    /// FechaExpiracion has no default and holds DateTime.MinValue on a new object, while
    /// FechaCreacion takes the UTC construction time.
    /// </summary>
    public DateTime FechaExpiracion { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; } = DateTime.UtcNow;
    public string? EquipoId { get; set; }
    public string? UsuarioActivacion { get; set; }
    public string? UsuarioCreacion { get; set; }
    public string? Observacion { get; set; }
}
