/*
 * Backs up, inspects and restores the application's SQL Server database with native BACKUP and
 * RESTORE commands. Each backup is checksummed, verified with RESTORE VERIFYONLY, hashed with
 * SHA-256 and described in a JSON manifest beside the .bak file. InspectBackupAsync combines SQL
 * Server's verification, header and file list with the manifest check. RestoreBackupAsync needs a
 * passing inspection, writes a preventive backup, maps backup files onto the current ones, then
 * restores through master in single-user mode. Commands share the context connection through
 * UseConnectionAsync; the restore opens its own.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Respaldo, inspección y restauración de PRIBEREN_DB en SQL Server (BACKUP / RESTORE). RU-26.
/// </summary>
public sealed class DatabaseMaintenanceService
{
    /// <summary>
    /// 30 minutes per command, since backups and restores of a large database can run long.
    /// </summary>
    private const int CommandTimeoutSeconds = 1800;
    /// <summary>
    /// Minimum age of the newest automatic backup before another is made.
    /// </summary>
    private static readonly TimeSpan AutomaticBackupInterval = TimeSpan.FromHours(24);
    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { WriteIndented = true };

    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;
    private readonly ConfiguracionService _configuracionService;

    public DatabaseMaintenanceService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        PermissionService permissions,
        ConfiguracionService configuracionService)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
        _configuracionService = configuracionService;
    }

    /// <summary>
    /// Carpeta local de los respaldos automáticos y de las copias preventivas.
    /// </summary>
    public static string AutomaticBackupDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PRIBEREN",
        "Backups");

    /// <summary>
    /// Example: Backups/db.bak becomes Backups/db.manifest.json, so the manifest sits beside its
    /// backup.
    /// </summary>
    public static string GetManifestPath(string backupPath) => Path.ChangeExtension(backupPath, ".manifest.json");

    public async Task<DatabaseBackupResult> CreateManualBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        _permissions.Demand(PermissionCodes.ConfigurationManage);
        var path = DatabaseMaintenanceRules.NormalizeBackupPath(backupPath);
        return await CreateBackupAsync(path, automatic: false, cancellationToken);
    }

    /// <summary>
    /// Crea el respaldo automático cuando Configuración lo tiene activo y el último tiene más de 24 horas.
    /// Devuelve null cuando no corresponde crear uno.
    /// </summary>
    public async Task<DatabaseBackupResult?> CreateAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default)
    {
        var configuracion = await _configuracionService.ObtenerConfiguracionAsync();
        if (!configuracion.BackupAutomatico)
            return null;

        var directory = new DirectoryInfo(AutomaticBackupDirectory);
        // Max over nullable dates returns null for an empty folder, so the first run always makes
        // a backup. Only files matching PRIBEREN_AUTO_*.bak count, and their last write time is
        // used rather than the timestamp in the name.
        var lastBackupUtc = directory.Exists
            ? directory.GetFiles("PRIBEREN_AUTO_*.bak").Select(file => (DateTime?)file.LastWriteTimeUtc).Max()
            : null;

        // Example: newest backup written 23 hours ago gives 23 < 24, so null; at 25 hours a new
        // one is made.
        if (lastBackupUtc is not null && DateTime.UtcNow - lastBackupUtc.Value < AutomaticBackupInterval)
            return null;

        var path = Path.Combine(directory.FullName, $"PRIBEREN_AUTO_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bak");
        return await CreateBackupAsync(path, automatic: true, cancellationToken);
    }

    public async Task<DatabaseBackupInspection> InspectBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        _permissions.Demand(PermissionCodes.ConfigurationManage);
        var path = DatabaseMaintenanceRules.NormalizeBackupPath(backupPath);
        var issues = new List<string>();
        var files = new List<DatabaseBackupFile>();
        // Database name of the current connection, checked against the manifest.
        var expectedDatabase = _context.Database.GetDbConnection().Database;

        // A missing file returns at once with state Missing, with no SQL work and no hashing.
        if (!File.Exists(path))
        {
            issues.Add("El archivo de backup no existe.");
            return new DatabaseBackupInspection(path, false, null, null, 0, false, BackupManifestState.Missing,
                "No se evaluó el manifiesto porque el archivo no existe.", null, files, issues);
        }

        var sqlVerificationPassed = false;
        string? databaseName = null;
        DateTime? finishedAtUtc = null;
        // Starts as the file length and is replaced by the header's BackupSize when present.
        long sizeBytes = new FileInfo(path).Length;
        var hasChecksums = false;

        await UseConnectionAsync(async connection =>
        {
            try
            {
                // Verification runs first; if SQL Server rejects the file, the lambda returns
                // early, so header and file list are never read and files stays empty.
                await ExecuteAsync(connection, "RESTORE VERIFYONLY FROM DISK = @Path WITH CHECKSUM;",
                    new Dictionary<string, object> { ["@Path"] = path }, cancellationToken);
                sqlVerificationPassed = true;
            }
            catch (DbException ex)
            {
                issues.Add("RESTORE VERIFYONLY rechazó el archivo: " + ex.Message);
                return;
            }

            await using (var header = await ReadAsync(connection, "RESTORE HEADERONLY FROM DISK = @Path;", path, cancellationToken))
            {
                if (await header.ReadAsync(cancellationToken))
                {
                    databaseName = header["DatabaseName"] as string;
                    if (header["BackupFinishDate"] is DateTime finished)
                        finishedAtUtc = DateTime.SpecifyKind(finished, DateTimeKind.Local).ToUniversalTime();
                    if (header["BackupSize"] is not DBNull)
                        sizeBytes = Convert.ToInt64(header["BackupSize"]);
                    hasChecksums = header["HasBackupChecksums"] is bool checksums && checksums;
                }
            }

            // One row per database file in the backup; Type uses SQL Server's letters, with L for
            // log.
            await using var fileList = await ReadAsync(connection, "RESTORE FILELISTONLY FROM DISK = @Path;", path, cancellationToken);
            while (await fileList.ReadAsync(cancellationToken))
            {
                files.Add(new DatabaseBackupFile(
                    Convert.ToString(fileList["LogicalName"]) ?? string.Empty,
                    Convert.ToString(fileList["Type"]) ?? string.Empty,
                    Convert.ToInt64(fileList["Size"])));
            }
        });

        // The hash and manifest check run even when SQL verification failed, so the inspection
        // reports both.
        var sha256 = await ComputeSha256Async(path, cancellationToken);
        var length = new FileInfo(path).Length;
        var manifestPath = GetManifestPath(path);
        BackupManifestState manifestState;
        string manifestMessage;

        if (!File.Exists(manifestPath))
        {
            manifestState = DatabaseMaintenanceRules.ValidateManifest(null, expectedDatabase, Path.GetFileName(path), length, sha256, out manifestMessage);
        }
        else
        {
            DatabaseBackupManifest? manifest = null;
            try
            {
                // A manifest that is not valid JSON, or is the literal null, ends up null and is
                // reported as Invalid.
                manifest = JsonSerializer.Deserialize<DatabaseBackupManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken));
            }
            catch (JsonException)
            {
            }

            if (manifest is null)
            {
                manifestState = BackupManifestState.Invalid;
                manifestMessage = "El manifiesto PRIBEREN no pudo leerse.";
            }
            else
            {
                manifestState = DatabaseMaintenanceRules.ValidateManifest(manifest, expectedDatabase, Path.GetFileName(path), length, sha256, out manifestMessage);
            }
        }

        return new DatabaseBackupInspection(path, sqlVerificationPassed, databaseName, finishedAtUtc, sizeBytes,
            hasChecksums, manifestState, manifestMessage, sha256, files, issues);
    }

    /// <summary>
    /// Restaura un backup inspeccionado después de crear una copia preventiva de la base actual.
    /// </summary>
    public async Task<DatabaseRestoreResult> RestoreBackupAsync(string backupPath, bool allowLegacyBackup, CancellationToken cancellationToken = default)
    {
        _permissions.Demand(PermissionCodes.ConfigurationManage);
        _writeGuard.DemandWriteAccess();

        var inspection = await InspectBackupAsync(backupPath, cancellationToken);
        // IsRestorable and IsTrusted come from the inspection; the failure message joins every
        // issue with the manifest message.
        if (!inspection.IsRestorable)
            throw new InvalidOperationException("El backup no superó la inspección: " + string.Join(" ", inspection.Issues.Append(inspection.ManifestMessage)));
        // An untrusted inspection proceeds only when allowLegacyBackup is true.
        if (!inspection.IsTrusted && !allowLegacyBackup)
            throw new InvalidOperationException("El backup no tiene un manifiesto PRIBEREN verificable; debe autorizarse expresamente como copia heredada.");

        var databaseName = _context.Database.GetDbConnection().Database;
        // The preventive copy is taken before any change, and its path is returned in the result.
        // Its name starts with PRIBEREN_PRE_RESTORE_, so it does not match the PRIBEREN_AUTO_
        // pattern and does not reset the 24-hour automatic timer.
        var safetyPath = Path.Combine(AutomaticBackupDirectory, $"PRIBEREN_PRE_RESTORE_{DateTime.UtcNow:yyyyMMdd_HHmmss}.bak");
        var safety = await CreateBackupAsync(safetyPath, automatic: true, cancellationToken);

        // Current files in file_id order, with type 1 (log) mapped to L and every other type to D.
        var currentFiles = new List<(string Type, string PhysicalName)>();
        await UseConnectionAsync(async connection =>
        {
            await using var reader = await ReadAsync(connection,
                "SELECT CASE WHEN type = 1 THEN 'L' ELSE 'D' END, physical_name FROM sys.database_files ORDER BY file_id;", null, cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                currentFiles.Add((reader.GetString(0), reader.GetString(1)));
        });

        var parameters = new Dictionary<string, object> { ["@Database"] = databaseName, ["@Path"] = inspection.BackupPath };
        var moves = new List<string>();
        // Folder of the first current file, used for backup files with no counterpart; an empty
        // list gives a null name and an empty folder.
        var dataDirectory = Path.GetDirectoryName(currentFiles.FirstOrDefault().PhysicalName) ?? string.Empty;
        // Maps the n-th backup file of each type to the n-th current file of that type. Example:
        // backup D, L, D against current D a.mdf and L a.ldf sends the first D to a.mdf and L to
        // a.ldf, while the second D has no match and gets a new .ndf named from the database and
        // its sanitized logical name.
        for (var i = 0; i < inspection.Files.Count; i++)
        {
            var file = inspection.Files[i];
            // Any type other than L, such as full-text or filestream entries, is treated as data.
            var type = file.Type == "L" ? "L" : "D";
            var sameType = inspection.Files.Take(i).Count(f => (f.Type == "L" ? "L" : "D") == type);
            var target = currentFiles.Where(f => f.Type == type).Skip(sameType).Select(f => f.PhysicalName).FirstOrDefault()
                ?? Path.Combine(dataDirectory, databaseName + "_" + DatabaseMaintenanceRules.SanitizeLogicalFileName(file.LogicalName, "archivo" + i) + (type == "L" ? ".ldf" : ".ndf"));
            // Names and paths travel as parameters; only the numbered parameter names are written
            // into the SQL.
            parameters["@Logical" + i] = file.LogicalName;
            parameters["@Target" + i] = target;
            moves.Add($", MOVE @Logical{i} TO @Target{i}");
        }

        // Closing the context connection and clearing the pools drops this process's connections
        // to the database, so they cannot block SINGLE_USER.
        await _context.Database.CloseConnectionAsync();
        SqlConnection.ClearAllPools();

        // The restore runs from master without pooling, because a database cannot be restored
        // while it is the connection's current database.
        var master = new SqlConnectionStringBuilder(_context.Database.GetConnectionString())
        {
            InitialCatalog = "master",
            Pooling = false
        };

        await using (var connection = new SqlConnection(master.ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            // ALTER DATABASE takes no variable for the name, hence dynamic SQL with QUOTENAME;
            // ROLLBACK IMMEDIATE disconnects other sessions. If the restore fails, the database
            // goes back to MULTI_USER before the error is rethrown; on success it is set to
            // MULTI_USER afterwards.
            await ExecuteAsync(connection, $@"
DECLARE @Sql NVARCHAR(MAX) = N'ALTER DATABASE ' + QUOTENAME(@Database) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';
EXEC (@Sql);
BEGIN TRY
    RESTORE DATABASE @Database FROM DISK = @Path WITH REPLACE, CHECKSUM, RECOVERY{string.Concat(moves)};
END TRY
BEGIN CATCH
    SET @Sql = N'ALTER DATABASE ' + QUOTENAME(@Database) + N' SET MULTI_USER;';
    EXEC (@Sql);
    THROW;
END CATCH;
SET @Sql = N'ALTER DATABASE ' + QUOTENAME(@Database) + N' SET MULTI_USER;';
EXEC (@Sql);", parameters, cancellationToken);
        }

        // Cleared again so no pooled connection from before the restore is reused.
        SqlConnection.ClearAllPools();
        return new DatabaseRestoreResult(inspection.BackupPath, safety.BackupPath, DateTime.UtcNow, RequiresRestart: true);
    }

    /// <summary>
    /// Writes the backup, verifies it, then hashes it and writes the manifest; if BACKUP or
    /// VERIFYONLY throws, no manifest is written and the exception propagates.
    /// </summary>
    private async Task<DatabaseBackupResult> CreateBackupAsync(string path, bool automatic, CancellationToken cancellationToken)
    {
        var databaseName = _context.Database.GetDbConnection().Database;
        // The folder is created by this process while BACKUP writes through SQL Server, and the
        // hash below reads the file locally, so the path must be reachable from both.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        await UseConnectionAsync(async connection =>
        {
            // INIT and FORMAT overwrite any existing media at the path, COPY_ONLY keeps the backup
            // out of the regular backup sequence, and CHECKSUM lets VERIFYONLY test page
            // checksums.
            await ExecuteAsync(connection,
                "BACKUP DATABASE @Database TO DISK = @Path WITH INIT, FORMAT, COPY_ONLY, CHECKSUM, NAME = @Name;",
                new Dictionary<string, object>
                {
                    ["@Database"] = databaseName,
                    ["@Path"] = path,
                    ["@Name"] = $"{DatabaseMaintenanceRules.ProductId} {DatabaseMaintenanceRules.ApplicationVersion} {(automatic ? "automatico" : "manual")}"
                },
                cancellationToken);
            await ExecuteAsync(connection, "RESTORE VERIFYONLY FROM DISK = @Path WITH CHECKSUM;",
                new Dictionary<string, object> { ["@Path"] = path }, cancellationToken);
        });

        var createdAtUtc = DateTime.UtcNow;
        var sha256 = await ComputeSha256Async(path, cancellationToken);
        var length = new FileInfo(path).Length;
        var manifest = new DatabaseBackupManifest(
            DatabaseMaintenanceRules.ProductId,
            DatabaseMaintenanceRules.ApplicationVersion,
            databaseName,
            createdAtUtc,
            length,
            sha256,
            Path.GetFileName(path),
            automatic ? "automatico" : "manual",
            DatabaseBackupManifest.CurrentSchemaVersion);
        var manifestPath = GetManifestPath(path);
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, ManifestJsonOptions), cancellationToken);

        // Verified is true because reaching here means VERIFYONLY did not throw.
        return new DatabaseBackupResult(path, manifestPath, sha256, length, createdAtUtc, automatic, Verified: true);
    }

    /// <summary>
    /// Opens the shared context connection only if it is closed, and closes only what it opened, so
    /// a connection that was already open stays open for its owner.
    /// </summary>
    private async Task UseConnectionAsync(Func<DbConnection, Task> action)
    {
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
            await connection.OpenAsync();

        try
        {
            await action(connection);
        }
        finally
        {
            if (close)
                await connection.CloseAsync();
        }
    }

    private static async Task ExecuteAsync(DbConnection connection, string sql, Dictionary<string, object> parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(connection, sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<DbDataReader> ReadAsync(DbConnection connection, string sql, string? path, CancellationToken cancellationToken)
    {
        var command = CreateCommand(connection, sql, path is null ? new() : new() { ["@Path"] = path });
        return await command.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);
    }

    private static DbCommand CreateCommand(DbConnection connection, string sql, Dictionary<string, object> parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = CommandTimeoutSeconds;
        foreach (var item in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = item.Key;
            parameter.Value = item.Value;
            command.Parameters.Add(parameter);
        }

        return command;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
