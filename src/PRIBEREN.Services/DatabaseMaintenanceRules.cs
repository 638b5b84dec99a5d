/*
 * Validates database backup files: it normalizes a backup path and requires a .bak extension,
 * checks a backup manifest against the expected database, file name, length and SHA-256 hash, and
 * turns a logical file name into a usable file name. The static methods share no state; the
 * ProductId constant is what ties the manifest to this product.
 */
using System;
using System.IO;
using System.Linq;

namespace PRIBEREN.Services;

public sealed record DatabaseRestoreResult(
    string RestoredBackupPath,
    string SafetyBackupPath,
    DateTime RestoredAtUtc,
    bool RequiresRestart);

public static class DatabaseMaintenanceRules
{
    public const string ProductId = "PRIBEREN";
    public const string ApplicationVersion = "1.26.2";

    public static string NormalizeBackupPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Debe indicar un archivo de backup.", nameof(path));
        // Trimming before GetFullPath keeps surrounding spaces out of the name; a relative path
        // resolves against the process's current directory.
        var normalized = Path.GetFullPath(path.Trim());
        // The comparison ignores case, so "DATA.BAK" is accepted.
        if (!string.Equals(Path.GetExtension(normalized), ".bak", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El archivo de backup debe utilizar la extensión .bak.", nameof(path));
        return normalized;
    }

    public static BackupManifestState ValidateManifest(
        DatabaseBackupManifest? manifest,
        string expectedDatabase,
        string expectedFileName,
        long actualLength,
        string actualSha256,
        out string message)
    {
        // A null manifest is reported as Missing (a legacy copy), not as Invalid.
        if (manifest is null)
        {
            message = "El backup no contiene manifiesto PRIBEREN. Se considera una copia heredada.";
            return BackupManifestState.Missing;
        }
        // All six checks must pass. Product id is case-sensitive, while names and the hash ignore
        // case, so upper- and lowercase hex digests match.
        var valid = string.Equals(manifest.ProductId, ProductId, StringComparison.Ordinal)
            && manifest.SchemaVersion == 1
            && string.Equals(manifest.DatabaseName, expectedDatabase, StringComparison.OrdinalIgnoreCase)
            && string.Equals(manifest.BackupFileName, expectedFileName, StringComparison.OrdinalIgnoreCase)
            && manifest.LengthBytes == actualLength
            && string.Equals(manifest.Sha256, actualSha256, StringComparison.OrdinalIgnoreCase);
        message = valid
            ? "Manifiesto PRIBEREN y huella SHA-256 verificados correctamente."
            : "El manifiesto no coincide con el archivo, la base esperada o la huella SHA-256.";
        return valid ? BackupManifestState.Valid : BackupManifestState.Invalid;
    }

    public static string SanitizeLogicalFileName(string? logicalName, string fallback)
    {
        var safe = string.IsNullOrWhiteSpace(logicalName) ? fallback : logicalName.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes '_'; for example, "Ventas:Log" becomes "Ventas_Log" where
        // ':' is invalid, as on Windows.
        var buffer = safe.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        var cleaned = new string(buffer);
        // The fallback is used exactly as given, both here and above.
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }
}
