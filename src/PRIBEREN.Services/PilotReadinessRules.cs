/*
 * Static rules for a pilot readiness run: the readiness verdict over checks, exact version
 * matching, SHA-256 text shape, evidence freshness, and normalization of the JSON evidence,
 * installer and package paths. Each path normalizer trims the input, makes it absolute and then
 * either enforces or appends an extension.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PRIBEREN.Services;

public static class PilotReadinessRules
{
    public const string ProductName = "PRIBEREN Enterprise";
    public const string ApplicationVersion = "1.26.2";

    public static bool IsPilotReady(IEnumerable<PilotReadinessCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        // The checks are copied into an array once, so the emptiness test and All see the same
        // items; zero checks means not ready.
        var evaluated = checks.ToArray();
        return evaluated.Length > 0 &&
            evaluated.All(check => !check.Required || check.Status == PilotReadinessStatus.Passed);
    }

    public static bool HasExpectedVersion(string? version) =>
        string.Equals(version?.Trim(), ApplicationVersion, StringComparison.Ordinal);

    /// <summary>
    /// Requires exactly 64 hex characters, in upper or lower case; null fails the first test.
    /// </summary>
    public static bool IsValidSha256(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length == 64 &&
        value.All(Uri.IsHexDigit);

    public static bool IsFresh(DateTime completedAtUtc, DateTime nowUtc)
    {
        // Local and Unspecified values are converted with ToUniversalTime, which treats
        // Unspecified as local time.
        var completed = completedAtUtc.Kind is DateTimeKind.Utc ? completedAtUtc : completedAtUtc.ToUniversalTime();
        var now = nowUtc.Kind is DateTimeKind.Utc ? nowUtc : nowUtc.ToUniversalTime();
        var age = now - completed;
        // Timestamps in the future give a negative age and are rejected; an age of exactly 72
        // hours still counts as fresh.
        return age >= TimeSpan.Zero && age <= MaximumEvidenceAge;
    }

    public static readonly TimeSpan MaximumEvidenceAge = TimeSpan.FromHours(72);

    public static string NormalizeJsonEvidencePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Debe indicar un informe JSON de validación de liberación.", nameof(path));

        // Relative paths resolve against the current directory.
        var normalized = Path.GetFullPath(path.Trim());
        if (!string.Equals(Path.GetExtension(normalized), ".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("La evidencia de liberación debe ser un archivo JSON.", nameof(path));

        return normalized;
    }

    public static string NormalizeInstallerPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Debe indicar el instalador candidato de PRIBEREN.", nameof(path));

        var normalized = Path.GetFullPath(path.Trim());
        if (!string.Equals(Path.GetExtension(normalized), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El instalador debe ser un archivo EXE.", nameof(path));

        return normalized;
    }

    public static string NormalizePackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Debe indicar una ruta para el expediente del piloto.", nameof(path));

        var normalized = Path.GetFullPath(path.Trim());
        // Any other extension is kept, not replaced: "expediente" becomes "expediente.zip" and
        // "a.json" becomes "a.json.zip".
        return string.Equals(Path.GetExtension(normalized), ".zip", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : normalized + ".zip";
    }
}
