/*
 * Runs a fixed sequence of acceptance checks and collects them into a report: platform, write
 * access, startup readiness, database migrations, backup folder and institution settings. RunAsync
 * demands the configuration permission first. It records most checks through AddCheckAsync, so a
 * thrown exception becomes a failed check instead of ending the run. The report closes with
 * environment details and fingerprints of the machine and user. ExportAsync writes any report it
 * receives as JSON, a plain-text summary and a SHA-256 file for that summary, without re-running
 * checks.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Ejecuta los controles de aceptación del candidato técnico y exporta su evidencia.
/// </summary>
public sealed class ProductionAcceptanceService
{
    /// <summary>
    /// Shared options for the JSON export: output is indented, and enums are written by name rather
    /// than by number.
    /// </summary>
    internal static readonly JsonSerializerOptions ExportJsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly PriberenDbContext _context;
    private readonly StartupReadinessService _startupReadiness;
    private readonly CurrentUserSession _session;
    private readonly PermissionService _permissions;
    private readonly WriteAccessGuard _writeGuard;

    public ProductionAcceptanceService(
        PriberenDbContext context,
        StartupReadinessService startupReadiness,
        CurrentUserSession session,
        PermissionService permissions,
        WriteAccessGuard writeGuard)
    {
        _context = context;
        _startupReadiness = startupReadiness;
        _session = session;
        _permissions = permissions;
        _writeGuard = writeGuard;
    }

    public async Task<ProductionAcceptanceReport> RunAsync(CancellationToken cancellationToken = default)
    {
        // This check comes before the start time is taken and before any check runs.
        _permissions.Demand(PermissionCodes.ConfigurationManage);

        var startedAtUtc = DateTime.UtcNow;
        var checks = new List<ProductionAcceptanceCheck>();

        // The boolean argument marks the check as required. A failed runtime check therefore
        // counts as required, while a 32-bit process only yields a warning.
        await AddCheckAsync(checks, "runtime", "Plataforma", "Runtime .NET 8 o superior", true, () =>
            Task.FromResult(Environment.Version.Major >= 8
                ? (ProductionAcceptanceStatus.Passed, $"Runtime {Environment.Version}.")
                : (ProductionAcceptanceStatus.Failed, $"Runtime {Environment.Version} no soportado.")));

        await AddCheckAsync(checks, "process-64", "Plataforma", "Proceso de 64 bits", false, () =>
            Task.FromResult(Environment.Is64BitProcess
                ? (ProductionAcceptanceStatus.Passed, "Proceso de 64 bits.")
                : (ProductionAcceptanceStatus.Warning, "El proceso se ejecuta en 32 bits.")));

        await AddCheckAsync(checks, "write-access", "Licenciamiento", "Modo de escritura habilitado", true, () =>
            Task.FromResult(_writeGuard.IsReadOnly
                ? (ProductionAcceptanceStatus.Failed, "La aplicación está en modo de sólo lectura.")
                : (ProductionAcceptanceStatus.Passed, "La licencia o la prueba vigente permite escribir.")));

        // Readiness results come back as one batch, so the stopwatch times the whole validation
        // and each startup check gets an equal share. For example, 900 ms over 4 checks gives 225
        // ms each; an empty list yields 0 instead of dividing by zero.
        var stopwatch = Stopwatch.StartNew();
        // This call is not wrapped in AddCheckAsync, so an exception from it ends RunAsync rather
        // than becoming a failed check.
        var readiness = await _startupReadiness.ValidateAsync(cancellationToken);
        var perCheck = readiness.Checks.Count == 0 ? 0 : stopwatch.ElapsedMilliseconds / readiness.Checks.Count;
        // Mapping of each readiness result: a pass stays Passed, a failed Critical check becomes a
        // required Failed, and any other failure becomes an optional Warning. The "startup-"
        // prefix keeps these codes apart from this service's own codes.
        checks.AddRange(readiness.Checks.Select(check => new ProductionAcceptanceCheck(
            "startup-" + check.Code,
            "Base de datos",
            check.Name,
            check.Passed
                ? ProductionAcceptanceStatus.Passed
                : check.Severity == StartupCheckSeverity.Critical ? ProductionAcceptanceStatus.Failed : ProductionAcceptanceStatus.Warning,
            check.Severity == StartupCheckSeverity.Critical,
            check.Detail,
            perCheck)));

        await AddCheckAsync(checks, "database-migrations", "Base de datos", "Migraciones aplicadas", true, async () =>
        {
            // Pending migrations are listed by name in the detail, so the report shows which ones
            // are missing.
            var pending = (await _context.Database.GetPendingMigrationsAsync(cancellationToken)).ToArray();
            return pending.Length == 0
                ? (ProductionAcceptanceStatus.Passed, "No hay migraciones pendientes.")
                : (ProductionAcceptanceStatus.Failed, "Migraciones pendientes: " + string.Join(", ", pending));
        });

        await AddCheckAsync(checks, "backup-directory", "Respaldo", "Carpeta de respaldos automáticos", true, async () =>
        {
            // Creates the backup directory if needed, then proves write access by writing and
            // deleting a uniquely named temporary file. If any step throws, AddCheckAsync turns
            // the exception message into a Failed result.
            var directory = Directory.CreateDirectory(DatabaseMaintenanceService.AutomaticBackupDirectory);
            var probe = Path.Combine(directory.FullName, $".acceptance_{Guid.NewGuid():N}.tmp");
            await File.WriteAllTextAsync(probe, "PRIBEREN", cancellationToken);
            File.Delete(probe);
            return (ProductionAcceptanceStatus.Passed, "La carpeta de respaldos admite escritura.");
        });

        await AddCheckAsync(checks, "institution", "Configuración", "Datos de la institución", false, async () =>
        {
            // Passes when at least one settings row has a non-empty institution name.
            var configured = await _context.Configuraciones.AsNoTracking().AnyAsync(c => c.NombreInstitucion != string.Empty, cancellationToken);
            return configured
                ? (ProductionAcceptanceStatus.Passed, "La institución está configurada.")
                : (ProductionAcceptanceStatus.Warning, "Falta el nombre de la institución en Configuración.");
        });

        // Server and database names come from the context's connection. Machine name and login go
        // through CreateFingerprint instead of being placed in the report as they are.
        var connection = _context.Database.GetDbConnection();
        return new ProductionAcceptanceReport(
            ProductionAcceptanceRules.ProductName,
            ProductionAcceptanceRules.ApplicationVersion,
            startedAtUtc,
            DateTime.UtcNow,
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            ProductionAcceptanceRules.CreateFingerprint(Environment.MachineName),
            ProductionAcceptanceRules.CreateFingerprint(_session.UsuarioLogin),
            connection.DataSource,
            connection.Database,
            checks);
    }

    public async Task<ProductionAcceptanceExportResult> ExportAsync(
        ProductionAcceptanceReport report,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The path is normalised first. The summary takes the same name with a .txt extension, and
        // the hash file appends .sha256 to that name, so report.json gives report.txt and
        // report.txt.sha256.
        var jsonPath = ProductionAcceptanceRules.NormalizeExportPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
        var summaryPath = Path.ChangeExtension(jsonPath, ".txt");
        var hashPath = summaryPath + ".sha256";

        // The JSON is written before the summary, so a failure later in this method leaves the
        // JSON file without its summary or hash.
        await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(report, ExportJsonOptions), cancellationToken);

        var summary = new StringBuilder()
            .AppendLine($"{report.Product} {report.ApplicationVersion}")
            .AppendLine($"Resultado: {report.ResultText}")
            .AppendLine($"Inicio UTC: {report.StartedAtUtc:O}")
            .AppendLine($"Fin UTC: {report.FinishedAtUtc:O}")
            .AppendLine($"Equipo: {report.MachineFingerprint} | Usuario: {report.UserFingerprint}")
            .AppendLine($"Base de datos: {report.DatabaseServer}/{report.DatabaseName}")
            .AppendLine($"Aprobados: {report.PassedCount} | Advertencias: {report.WarningCount} | Fallos: {report.FailedCount}")
            .AppendLine();
        foreach (var check in report.Checks)
            summary.AppendLine($"[{check.StatusText}] {check.Code} | {check.Category} | {check.Name} | Obligatoria: {check.RequiredText} | {check.Detail}");

        // The summary becomes bytes once, and those same bytes are both written and hashed, so the
        // recorded digest matches the file byte for byte.
        var bytes = Encoding.UTF8.GetBytes(summary.ToString());
        await File.WriteAllBytesAsync(summaryPath, bytes, cancellationToken);
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
        // The hash line follows the sha256sum layout: hex digest, two spaces, then the file name.
        await File.WriteAllTextAsync(hashPath, $"{sha256}  {Path.GetFileName(summaryPath)}{Environment.NewLine}", cancellationToken);

        // The reported size is the summary's byte count, not the size of the JSON file.
        return new ProductionAcceptanceExportResult(jsonPath, summaryPath, hashPath, sha256, bytes.LongLength, DateTime.UtcNow);
    }

    /// <summary>
    /// Runs one check, times it and appends the result. Any exception, cancellation included, is
    /// recorded as Failed with its message instead of propagating, so the later checks still run.
    /// </summary>
    private static async Task AddCheckAsync(
        List<ProductionAcceptanceCheck> checks,
        string code,
        string category,
        string name,
        bool required,
        Func<Task<(ProductionAcceptanceStatus Status, string Detail)>> check)
    {
        var stopwatch = Stopwatch.StartNew();
        (ProductionAcceptanceStatus Status, string Detail) result;
        try
        {
            result = await check();
        }
        catch (Exception ex)
        {
            result = (ProductionAcceptanceStatus.Failed, ex.Message);
        }

        checks.Add(new ProductionAcceptanceCheck(code, category, name, result.Status, required, result.Detail, stopwatch.ElapsedMilliseconds));
    }
}
