/*
 * Runs the pilot readiness gate and packages its evidence. RunAsync awaits a fixed sequence of
 * checks through AddCheckAsync, which times each one and turns any exception into a Failed result,
 * so the report lists every check. Checks share captured locals: the first stores the parsed
 * release JSON for the product, version, freshness and result checks, and the installer check
 * stores the SHA-256 that the hash check compares. ExportPackageAsync takes that report and writes
 * a ZIP plus a .sha256 file for the ZIP.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Puerta del piloto: evalúa la evidencia de aceptación exportada y el instalador candidato,
/// y genera el expediente técnico del piloto.
/// </summary>
public sealed class PilotReadinessService
{
    private readonly CurrentUserSession _session;
    private readonly PermissionService _permissions;

    public PilotReadinessService(CurrentUserSession session, PermissionService permissions)
    {
        _session = session;
        _permissions = permissions;
    }

    public async Task<PilotReadinessReport> RunAsync(
        string releaseEvidencePath,
        string installerPath,
        CancellationToken cancellationToken = default)
    {
        // The permission demand comes before any file is read or hashed.
        _permissions.Demand(PermissionCodes.ConfigurationManage);

        var startedAtUtc = DateTime.UtcNow;
        var checks = new List<PilotReadinessCheck>();
        var evidence = new List<PilotEvidenceReference>();
        // Stays null if the first check fails; ReadString and the later pattern matches then see
        // null, so every dependent check reports Failed instead of throwing.
        JsonElement? release = null;

        await AddCheckAsync(checks, "release-evidence", "Evidencia", "Informe de liberación disponible", async () =>
        {
            var path = PilotReadinessRules.NormalizeJsonEvidencePath(releaseEvidencePath);
            if (!File.Exists(path))
                return (PilotReadinessStatus.Failed, "El informe de liberación no existe.");

            evidence.Add(await DescribeAsync("Informe de liberación", path, cancellationToken));
            // Clone is needed because the JsonDocument is disposed when this lambda ends, after
            // which its RootElement can no longer be used.
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path, cancellationToken));
            release = document.RootElement.Clone();
            return (PilotReadinessStatus.Passed, Path.GetFileName(path));
        });

        // Exact ordinal match; a missing or non-string Product yields null and fails.
        await AddCheckAsync(checks, "release-product", "Evidencia", "Producto del informe", () =>
            Task.FromResult(ReadString(release, "Product") == PilotReadinessRules.ProductName
                ? (PilotReadinessStatus.Passed, PilotReadinessRules.ProductName)
                : (PilotReadinessStatus.Failed, "El informe no corresponde a " + PilotReadinessRules.ProductName + ".")));

        await AddCheckAsync(checks, "release-version", "Evidencia", "Versión del informe", () =>
            Task.FromResult(PilotReadinessRules.HasExpectedVersion(ReadString(release, "ApplicationVersion"))
                ? (PilotReadinessStatus.Passed, PilotReadinessRules.ApplicationVersion)
                : (PilotReadinessStatus.Failed, $"El informe no corresponde a la versión {PilotReadinessRules.ApplicationVersion}.")));

        await AddCheckAsync(checks, "release-fresh", "Evidencia", "Vigencia del informe", () =>
        {
            // FinishedAtUtc must be a JSON string that TryGetDateTime accepts as an ISO 8601 date;
            // a number or a missing field leaves finished null and the check fails.
            var finished = release is { } root && root.TryGetProperty("FinishedAtUtc", out var value) && value.TryGetDateTime(out var date)
                ? date
                : (DateTime?)null;
            return Task.FromResult(finished is not null && PilotReadinessRules.IsFresh(finished.Value, DateTime.UtcNow)
                ? (PilotReadinessStatus.Passed, $"Informe completado {finished:O}.")
                : (PilotReadinessStatus.Failed, $"El informe debe tener menos de {PilotReadinessRules.MaximumEvidenceAge.TotalHours:0} horas."));
        });

        // Only the JSON literal true passes; the string "true" or the number 1 fails.
        await AddCheckAsync(checks, "release-result", "Evidencia", "Resultado de la aceptación", () =>
            Task.FromResult(release is { } root && root.TryGetProperty("IsCandidateReady", out var ready) && ready.ValueKind == JsonValueKind.True
                ? (PilotReadinessStatus.Passed, "Candidato técnico aprobado.")
                : (PilotReadinessStatus.Failed, "El informe no aprueba el candidato técnico.")));

        // Set only when the installer check passes, so installer-hash can tell a missing or empty
        // installer apart from a missing hash file.
        string? installerSha256 = null;
        await AddCheckAsync(checks, "installer", "Instalador", "Instalador candidato", async () =>
        {
            var path = PilotReadinessRules.NormalizeInstallerPath(installerPath);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                return (PilotReadinessStatus.Failed, "El instalador no existe o está vacío.");

            var reference = await DescribeAsync("Instalador", path, cancellationToken);
            evidence.Add(reference);
            installerSha256 = reference.Sha256;
            return (PilotReadinessStatus.Passed, $"{reference.FileName} | SHA-256 {reference.Sha256}");
        });

        // Marked not required; a missing .sha256 file gives only a Warning, while a mismatched
        // hash gives Failed.
        await AddCheckAsync(checks, "installer-hash", "Instalador", "Comprobación SHA-256 del instalador", async () =>
        {
            // Companion file is the installer path plus .sha256, for example setup.exe and
            // setup.exe.sha256.
            var hashFile = PilotReadinessRules.NormalizeInstallerPath(installerPath) + ".sha256";
            if (installerSha256 is null)
                return (PilotReadinessStatus.Failed, "No se pudo calcular la huella del instalador.");
            if (!File.Exists(hashFile))
                return (PilotReadinessStatus.Warning, "El instalador no trae archivo .sha256 de comprobación.");

            // Takes the first whitespace-separated token, so a bare hash and a "HASH  name" line
            // are both accepted; an empty file gives an empty string and fails. Case is ignored
            // because ComputeSha256Async yields upper-case hex.
            var declared = (await File.ReadAllTextAsync(hashFile, cancellationToken)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            return PilotReadinessRules.IsValidSha256(declared) && declared.Equals(installerSha256, StringComparison.OrdinalIgnoreCase)
                ? (PilotReadinessStatus.Passed, "La huella declarada coincide con el instalador.")
                : (PilotReadinessStatus.Failed, "La huella declarada no coincide con el instalador.");
        }, required: false);

        // Machine name and user login enter the report only through CreateFingerprint.
        return new PilotReadinessReport(
            PilotReadinessRules.ProductName,
            PilotReadinessRules.ApplicationVersion,
            startedAtUtc,
            DateTime.UtcNow,
            ProductionAcceptanceRules.CreateFingerprint(Environment.MachineName),
            ProductionAcceptanceRules.CreateFingerprint(_session.UsuarioLogin),
            checks,
            evidence);
    }

    /// <summary>
    /// Does not rerun the checks: it rehashes the installer and copies the release file at call
    /// time, so both paths must still exist then.
    /// </summary>
    public async Task<PilotReadinessPackageResult> ExportPackageAsync(
        PilotReadinessReport report,
        string releaseEvidencePath,
        string installerPath,
        string packagePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        var releasePath = PilotReadinessRules.NormalizeJsonEvidencePath(releaseEvidencePath);
        var installer = await DescribeAsync("Instalador", PilotReadinessRules.NormalizeInstallerPath(installerPath), cancellationToken);
        var path = PilotReadinessRules.NormalizePackagePath(packagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The archive must be disposed, which writes its central directory, before the hash below;
        // hashing inside this block would cover an incomplete file.
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            await using (var writer = new StreamWriter(archive.CreateEntry("pilot-readiness.json").Open()))
                await writer.WriteAsync(JsonSerializer.Serialize(report, ProductionAcceptanceService.ExportJsonOptions));
            archive.CreateEntryFromFile(releasePath, "evidencia/" + Path.GetFileName(releasePath));
            // Writes the installer hash in sha256sum layout: hex, two spaces, file name.
            await using (var writer = new StreamWriter(archive.CreateEntry("evidencia/instalador.sha256").Open()))
                await writer.WriteAsync($"{installer.Sha256}  {installer.FileName}{Environment.NewLine}");
        }

        var sha256 = await ComputeSha256Async(path, cancellationToken);
        var hashPath = path + ".sha256";
        await File.WriteAllTextAsync(hashPath, $"{sha256}  {Path.GetFileName(path)}{Environment.NewLine}", cancellationToken);

        // 3 is the count of entries written above: report, release evidence and installer hash.
        return new PilotReadinessPackageResult(path, hashPath, sha256, new FileInfo(path).Length, 3, DateTime.UtcNow);
    }

    /// <summary>
    /// Returns null for a null root, a non-object root, a missing property or a non-string value,
    /// so callers can compare without further checks.
    /// </summary>
    private static string? ReadString(JsonElement? root, string property) =>
        root is { } element && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static async Task<PilotEvidenceReference> DescribeAsync(string role, string path, CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        return new PilotEvidenceReference(role, file.Name, file.Length, await ComputeSha256Async(path, cancellationToken), file.LastWriteTimeUtc);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Runs one check and appends exactly one PilotReadinessCheck; the elapsed time covers the
    /// check even when it throws.
    /// </summary>
    private static async Task AddCheckAsync(
        List<PilotReadinessCheck> checks,
        string code,
        string category,
        string name,
        Func<Task<(PilotReadinessStatus Status, string Detail)>> check,
        bool required = true)
    {
        var stopwatch = Stopwatch.StartNew();
        (PilotReadinessStatus Status, string Detail) result;
        try
        {
            result = await check();
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a Failed result with its message
            // instead of propagating, so the later checks still run.
            result = (PilotReadinessStatus.Failed, ex.Message);
        }

        checks.Add(new PilotReadinessCheck(code, category, name, result.Status, required, result.Detail, stopwatch.ElapsedMilliseconds));
    }
}
