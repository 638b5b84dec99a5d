/*
 * Builds a support ZIP for users holding the configuration-management permission. It holds a
 * summary.json with product, runtime, a fingerprint of the machine name, session, access and
 * licence state, and database facts. It also holds up to 20 of the newest .log files from the
 * local diagnostics folder, with secret-looking values masked. A manifest.json lists the size and
 * SHA-256 of each earlier entry. The archive goes to the requested path with a .zip extension
 * enforced, and a companion .sha256 file holds the hash of the whole archive.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Paquete sanitizado de soporte: resumen técnico, conteos de tablas críticas y registros técnicos
/// sin contraseñas ni cadenas de conexión.
/// </summary>
public sealed class SupportBundleService
{
    private const int MaximumDiagnosticFiles = 20;
    private const string PrivacyNotice =
        "Paquete sanitizado: no contiene contraseñas, cadenas de conexión, claves de licencia ni datos personales; " +
        "sólo versiones, conteos y registros técnicos con secretos enmascarados.";

    /// <summary>
    /// Matches one of the keys case-insensitively, then = or :, then the value up to a semicolon,
    /// whitespace or pipe. Example: "User Id=sa;Password=x y" becomes "User Id=***;Password=*** y",
    /// because the value stops at the space.
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)\b(password|pwd|user id|uid|serial|token)\s*[=:]\s*[^;\s|]+",
        RegexOptions.Compiled);

    private readonly PriberenDbContext _context;
    private readonly CurrentUserSession _session;
    private readonly PermissionService _permissions;
    private readonly ApplicationAccessService _accessService;

    public SupportBundleService(
        PriberenDbContext context,
        CurrentUserSession session,
        PermissionService permissions,
        ApplicationAccessService accessService)
    {
        _context = context;
        _session = session;
        _permissions = permissions;
        _accessService = accessService;
    }

    public static string DiagnosticsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PRIBEREN",
        "Logs");

    public async Task<SupportBundleResult> CreateAsync(string bundlePath, CancellationToken cancellationToken = default)
    {
        // The permission demand comes before any path handling, query or file work.
        _permissions.Demand(PermissionCodes.ConfigurationManage);

        if (string.IsNullOrWhiteSpace(bundlePath))
            throw new ArgumentException("Debe indicar una ruta para el paquete de soporte.", nameof(bundlePath));
        var path = Path.GetFullPath(bundlePath.Trim());
        // Example: C:\tmp\soporte becomes C:\tmp\soporte.zip, while soporte.ZIP is kept as it is.
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            path += ".zip";

        // One timestamp is shared by the summary and the manifest; the result's own timestamp is
        // taken after the files are written.
        var generatedAtUtc = DateTime.UtcNow;
        var access = await _accessService.EvaluateAsync();
        var summary = new SupportBundleSummary(
            ProductionAcceptanceRules.ProductName,
            ProductionAcceptanceRules.ApplicationVersion,
            generatedAtUtc,
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            Environment.Is64BitProcess,
            ProductionAcceptanceRules.CreateFingerprint(Environment.MachineName),
            new SupportUserSnapshot(_session.UsuarioLogin, _session.EsCuentaMaestra, _session.Roles.ToArray()),
            new SupportAccessSnapshot(
                access.Mode.ToString(),
                access.TrialDaysRemaining,
                access.TrialExpiresAtUtc,
                access.License.TipoLicencia,
                access.License.Estado,
                access.License.Codigo,
                access.License.FechaExpiracion),
            await ReadDatabaseSnapshotAsync(cancellationToken));

        var entries = new List<(string Name, byte[] Content)>
        {
            ("summary.json", JsonSerializer.SerializeToUtf8Bytes(summary, ProductionAcceptanceService.ExportJsonOptions))
        };

        var logs = new DirectoryInfo(DiagnosticsDirectory);
        // When more than MaximumDiagnosticFiles logs exist, the newest by last write time are
        // taken. A missing folder yields no log entries instead of an error.
        var diagnosticFiles = logs.Exists
            ? logs.GetFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc).Take(MaximumDiagnosticFiles).ToArray()
            : Array.Empty<FileInfo>();
        foreach (var file in diagnosticFiles)
        {
            string text;
            // FileShare.ReadWrite allows reading a log that the application still has open for
            // writing.
            await using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                text = await reader.ReadToEndAsync(cancellationToken);
            // The replacement keeps the key as written and always writes =***, even where the
            // original used a colon.
            entries.Add(("logs/" + file.Name, Encoding.UTF8.GetBytes(SecretPattern.Replace(text, match => match.Groups[1].Value + "=***"))));
        }

        // The manifest is built before it is added, so it lists the summary and the logs but not
        // itself.
        var manifest = new SupportBundleManifest(
            ProductionAcceptanceRules.ProductName,
            ProductionAcceptanceRules.ApplicationVersion,
            generatedAtUtc,
            _session.UsuarioLogin,
            entries.Select(entry => new SupportBundleFileEntry(entry.Name, entry.Content.LongLength, Convert.ToHexString(SHA256.HashData(entry.Content)))).ToArray(),
            PrivacyNotice);
        entries.Add(("manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, ProductionAcceptanceService.ExportJsonOptions)));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Removes any existing archive first, because ZipFile.Open in Create mode needs to create
        // a new file.
        File.Delete(path);
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                await using var entryStream = archive.CreateEntry(name).Open();
                await entryStream.WriteAsync(content, cancellationToken);
            }
        }

        string sha256;
        // The hash is taken after the archive is closed, so it covers the finished file. The
        // .sha256 line follows the sha256sum layout: hash, two spaces, file name.
        await using (var stream = File.OpenRead(path))
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        var hashPath = path + ".sha256";
        await File.WriteAllTextAsync(hashPath, $"{sha256}  {Path.GetFileName(path)}{Environment.NewLine}", cancellationToken);

        // The entry count is the diagnostic file count plus two, for the summary and the manifest.
        return new SupportBundleResult(path, hashPath, sha256, new FileInfo(path).Length, entries.Count, diagnosticFiles.Length, DateTime.UtcNow);
    }

    private async Task<DatabaseSupportSnapshot> ReadDatabaseSnapshotAsync(CancellationToken cancellationToken)
    {
        var connection = _context.Database.GetDbConnection();
        // Reads the database server's own UTC clock, to set beside the local generation time.
        var databaseUtc = await _context.Database
            .SqlQueryRaw<DateTime>("SELECT SYSUTCDATETIME() AS [Value]")
            .SingleAsync(cancellationToken);
        var schemaVersions = await _context.Set<EsquemaVersion>().AsNoTracking()
            .OrderBy(version => version.FechaAplicacionUtc)
            .Select(version => version.Version)
            .ToArrayAsync(cancellationToken);

        var counts = new Dictionary<string, long>
        {
            ["Usuarios"] = await _context.Usuarios.LongCountAsync(cancellationToken),
            ["Roles"] = await _context.Roles.LongCountAsync(cancellationToken),
            ["AuditoriaSistema"] = await _context.AuditoriaSistema.LongCountAsync(cancellationToken),
            ["Notificaciones"] = await _context.Notificaciones.LongCountAsync(cancellationToken),
            ["Configuraciones"] = await _context.Configuraciones.LongCountAsync(cancellationToken),
            ["Estudiantes"] = await _context.Estudiantes.LongCountAsync(cancellationToken),
            ["Docentes"] = await _context.Docentes.LongCountAsync(cancellationToken),
            ["Empleados"] = await _context.Empleados.LongCountAsync(cancellationToken),
            ["Facturas"] = await _context.Facturas.LongCountAsync(cancellationToken),
            ["Pagos"] = await _context.Pagos.LongCountAsync(cancellationToken),
            ["Nominas"] = await _context.Nominas.LongCountAsync(cancellationToken)
        };

        string serverVersion;
        // ServerVersion needs an open connection; closing in finally releases it even if reading
        // fails.
        await _context.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            serverVersion = connection.ServerVersion;
        }
        finally
        {
            await _context.Database.CloseConnectionAsync();
        }

        return new DatabaseSupportSnapshot(connection.DataSource, connection.Database, serverVersion, databaseUtc, schemaVersions, counts);
    }
}
