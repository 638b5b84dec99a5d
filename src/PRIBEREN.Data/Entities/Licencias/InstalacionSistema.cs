/*
 * Holds installation state: whether setup finished, the chosen institution and admin user, a
 * signed trial window for one machine, and the hash and attempt tracking of a recovery code.
 */
namespace PRIBEREN.Data.Entities;

public class InstalacionSistema
{
    public int InstalacionId { get; set; }
    /// <summary>
    /// VersionEsquema defaults to 2, while ActivacionSistema defaults to 1.
    /// </summary>
    public int VersionEsquema { get; set; } = 2;
    public bool ConfiguracionCompletada { get; set; }
    public int? InstitucionId { get; set; }
    public int? AdministradorUsuarioId { get; set; }
    public string TrialEquipoId { get; set; } = string.Empty;
    public DateTime TrialInicioUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// TrialInicioUtc and TrialFinUtc both default to the UTC construction time, so a new object's
    /// trial window is near zero until it is set.
    /// </summary>
    public DateTime TrialFinUtc { get; set; } = DateTime.UtcNow;
    public string TrialFirma { get; set; } = string.Empty;
    public string RecoveryCodeHash { get; set; } = string.Empty;
    public DateTime UltimaValidacionUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FechaConfiguracionUtc { get; set; }
    /// <summary>
    /// Failed recovery attempts are counted, and the record also holds an optional lock-until time
    /// and the time of the last attempt.
    /// </summary>
    public int RecoveryIntentosFallidos { get; set; }
    public DateTime? RecoveryBloqueadoHastaUtc { get; set; }
    public DateTime? RecoveryUltimoIntentoUtc { get; set; }
}
