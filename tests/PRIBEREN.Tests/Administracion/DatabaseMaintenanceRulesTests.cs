/*
 * Checks the static backup rules directly, with no database: how a backup path is normalized, how
 * a manifest is validated against the actual file, and how logical file names are cleaned up.
 */
using PRIBEREN.Services;
using Xunit;

namespace PRIBEREN.Tests.Administracion;

public class DatabaseMaintenanceRulesTests
{
    [Fact]
    public void Ruta_de_backup_exige_extension_bak()
    {
        // Surrounding spaces are trimmed and the path is made absolute. The extension check
        // accepts ".BAK" in upper case, while ".zip" and a blank path are rejected.
        Assert.Equal(Path.GetFullPath("respaldos/PRIBEREN_DB.BAK"), DatabaseMaintenanceRules.NormalizeBackupPath(" respaldos/PRIBEREN_DB.BAK "));
        Assert.Throws<ArgumentException>(() => DatabaseMaintenanceRules.NormalizeBackupPath("respaldos/PRIBEREN_DB.zip"));
        Assert.Throws<ArgumentException>(() => DatabaseMaintenanceRules.NormalizeBackupPath(" "));
    }

    [Fact]
    public void Manifiesto_se_acepta_si_coincide_y_se_rechaza_si_no()
    {
        var sha = new string('A', 64);
        var manifest = new DatabaseBackupManifest("PRIBEREN", "1.26.2", "PRIBEREN_DB", DateTime.UtcNow, 2048, sha, "copia.bak", "manual", DatabaseBackupManifest.CurrentSchemaVersion);

        // The database name, file name and SHA-256 text are all matched case-insensitively here,
        // so the differently cased values still give `Valid`.
        Assert.Equal(BackupManifestState.Valid, DatabaseMaintenanceRules.ValidateManifest(manifest, "priberen_db", "COPIA.bak", 2048, sha.ToLowerInvariant(), out _));
        Assert.Equal(BackupManifestState.Invalid, DatabaseMaintenanceRules.ValidateManifest(manifest, "PRIBEREN_DB", "copia.bak", 2048, new string('B', 64), out var message));
        Assert.Contains("SHA-256", message);
        // The `with` expression copies the manifest and changes only `SchemaVersion`. A version
        // other than the current one makes the manifest `Invalid`.
        Assert.Equal(BackupManifestState.Invalid, DatabaseMaintenanceRules.ValidateManifest(manifest with { SchemaVersion = 2 }, "PRIBEREN_DB", "copia.bak", 2048, sha, out _));
        Assert.Equal(BackupManifestState.Missing, DatabaseMaintenanceRules.ValidateManifest(null, "PRIBEREN_DB", "copia.bak", 2048, sha, out _));
        // The surrounding spaces are trimmed, and the slash and the NUL character each become an
        // underscore. " log/datos\0 " therefore becomes "log_datos_", and the fallback "archivo"
        // is not used.
        Assert.Equal("log_datos_", DatabaseMaintenanceRules.SanitizeLogicalFileName(" log/datos\0 ", "archivo"));
    }
}
