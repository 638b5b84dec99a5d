/*
 * Manages the one-time setup of a single installation record, a signed seven-day trial bound to
 * this machine's equipment id, and recovery of the master account by code, all against SQL Server.
 * Setup creates the institution, the master user and its role link, then writes row 1 of
 * dbo.InstalacionesSistema with a signed trial receipt in one transaction, and copies the receipt
 * to a local store. Reading state first migrates older databases that lack the row. It then
 * verifies the stored proof against the current equipment id, tries to repair it from the local
 * store or a verified activation, rejects clock rollback, and reports the trial status. All times
 * come from the database server's clock and are stamped as UTC. InitializeAsync and GetStateAsync
 * serialize on one semaphore, and every public path opens a write-guard scope before it writes.
 */
using System.Data;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using RENTATRO.Licensing.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PRIBEREN.Services;

public sealed class InstallationService : IDisposable
{
    /// <summary>
    /// Product identifier passed to every proof, key lookup and license check, and stored in local
    /// trial records; TryLoad results are accepted only when their product matches it.
    /// </summary>
    private const string ProductId = "PRIBEREN";
    /// <summary>
    /// Length of a fresh trial, and the amount by which a migrated installation's start is set back
    /// so its trial ends at the migration time.
    /// </summary>
    private const int TrialDays = 7;
    /// <summary>
    /// Slack allowed when the server clock reads earlier than the last recorded validation or local
    /// "last seen" time. Example: last validation at 12:00, a server time of 11:55 passes, while
    /// 11:49 is treated as a rollback.
    /// </summary>
    private const int ClockRollbackToleranceMinutes = 10;
    /// <summary>
    /// Written into VersionEsquema whenever this service inserts the installation row.
    /// </summary>
    private const int SchemaVersion = 2;
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;

    private const string InsertInstallationSql =
        """
        INSERT INTO dbo.InstalacionesSistema
        (InstalacionId, VersionEsquema, ConfiguracionCompletada, InstitucionId,
         AdministradorUsuarioId, TrialEquipoId, TrialInicioUtc, TrialFinUtc,
         TrialFirma, RecoveryCodeHash, UltimaValidacionUtc, FechaConfiguracionUtc)
        VALUES
        (1, @VersionEsquema, 1, @InstitucionId, @AdministradorUsuarioId, @EquipoId,
         @InicioUtc, @FinUtc, @Firma, @RecoveryHash, @ServidorUtc, @ServidorUtc);
        """;

    /// <summary>
    /// Copy of the trial receipt kept outside the database; it is read to continue an earlier trial
    /// during setup and to repair a database proof that no longer verifies.
    /// </summary>
    private readonly LocalTrialStore _localStore = new();
    /// <summary>
    /// Binary semaphore that lets one InitializeAsync or GetStateAsync call at a time run
    /// migration, repair and validation updates on the shared context.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    /// <summary>
    /// The context is injected and shared; this service only disposes its own semaphore.
    /// </summary>
    public InstallationService(PriberenDbContext context, WriteAccessGuard writeGuard)
    {
        _context = context;
        _writeGuard = writeGuard;
    }

    /// <summary>
    /// Creates the installation row for older databases that have a master account but no row,
    /// under the state lock and a system-write scope.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _stateLock.WaitAsync();
        try
        {
            using var systemWrite = _writeGuard.AllowSystemWrites();
            await MigrateLegacyInstallationAsync();
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Lock wrapper around GetStateCoreAsync; the lock is released in finally, so a throwing check
    /// does not block later callers.
    /// </summary>
    public async Task<InstallationStateDto> GetStateAsync()
    {
        await _stateLock.WaitAsync();
        try
        {
            return await GetStateCoreAsync();
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Builds the trial state and may write to the database while doing so: migration, proof repair
    /// and the last-validation timestamp all happen inside the system-write scope opened here.
    /// </summary>
    private async Task<InstallationStateDto> GetStateCoreAsync()
    {
        using var systemWrite = _writeGuard.AllowSystemWrites();
        await MigrateLegacyInstallationAsync();
        var row = await ReadInstallationAsync();
        // A missing row or an incomplete setup yields SetupRequired with zeroed dates and days;
        // only the server time is filled in.
        if (row is null || !row.SetupCompleted)
        {
            var pendingUtc = await GetServerUtcAsync();
            return new InstallationStateDto(
                TrialStatus.SetupRequired,
                DateTime.MinValue,
                DateTime.MinValue,
                pendingUtc,
                0,
                "Complete la configuración inicial de PRIBEREN.");
        }

        var serverUtc = await GetServerUtcAsync();
        var key = ProductKeyRegistry.GetOfficial(ProductId);
        // The proof only counts when the stored equipment id, after normalization, equals this
        // machine's id and the signature covers that id and the exact start and end instants.
        var valid = string.Equals(
                HardwareFingerprint.Normalize(row.EquipmentId),
                HardwareFingerprint.Normalize(LicenciaService.ObtenerEquipoIdActual()),
                StringComparison.Ordinal)
            && TrialReceiptProtector.VerifyProof(
                key,
                ProductId,
                row.EquipmentId,
                new DateTimeOffset(AsUtc(row.StartedAtUtc), TimeSpan.Zero),
                new DateTimeOffset(AsUtc(row.ExpiresAtUtc), TimeSpan.Zero),
                row.Proof);

        if (!valid)
        {
            // First repair path: it succeeds only if the local copy matches both this machine and
            // the row's dates; the row is then rewritten from the local copy.
            valid = await TryRepairTrialProofFromLocalStoreAsync(row, serverUtc);
            if (valid)
            {
                // Re-reads the row so verification runs against what was just written, falling
                // back to the old row if the read returns nothing.
                row = await ReadInstallationAsync() ?? row;
                valid = TrialReceiptProtector.VerifyProof(
                    key,
                    ProductId,
                    row.EquipmentId,
                    new DateTimeOffset(AsUtc(row.StartedAtUtc), TimeSpan.Zero),
                    new DateTimeOffset(AsUtc(row.ExpiresAtUtc), TimeSpan.Zero),
                    row.Proof);
            }
        }

        if (!valid)
        {
            // Second repair path: a verified paid activation for this machine allows the trial
            // proof to be re-signed for the current equipment id.
            var hasLicense = await HasVerifiedActiveLicenseForCurrentEquipmentAsync(serverUtc);
            if (hasLicense)
            {
                // Re-signing keeps the row's start and end dates, so the trial window itself is
                // not changed; the result is re-verified below.
                await RepairTrialProofForLicensedInstallationAsync(row, serverUtc);
                row = await ReadInstallationAsync() ?? row;
                valid = TrialReceiptProtector.VerifyProof(
                    key,
                    ProductId,
                    row.EquipmentId,
                    new DateTimeOffset(AsUtc(row.StartedAtUtc), TimeSpan.Zero),
                    new DateTimeOffset(AsUtc(row.ExpiresAtUtc), TimeSpan.Zero),
                    row.Proof);
            }
        }

        // Invalid covers both a proof that stayed unverifiable and a server clock more than
        // ClockRollbackToleranceMinutes behind the last recorded validation.
        if (!valid || serverUtc < AsUtc(row.LastValidationUtc).AddMinutes(-ClockRollbackToleranceMinutes))
        {
            return new InstallationStateDto(
                TrialStatus.Invalid,
                AsUtc(row.StartedAtUtc),
                AsUtc(row.ExpiresAtUtc),
                serverUtc,
                0,
                "La constancia de prueba no es válida o se detectó un retroceso del reloj.");
        }

        // Moves the rollback baseline forward on every successful check, then refreshes the local
        // copy with the same time as its last-seen value.
        await UpdateLastValidationAsync(serverUtc);
        _localStore.TrySave(new LocalTrialRecord(
            1,
            ProductId,
            row.EquipmentId,
            new DateTimeOffset(AsUtc(row.StartedAtUtc), TimeSpan.Zero),
            new DateTimeOffset(AsUtc(row.ExpiresAtUtc), TimeSpan.Zero),
            new DateTimeOffset(serverUtc, TimeSpan.Zero),
            row.Proof));
        // Days are rounded up, so 2.3 days left shows as 3 and 0.1 days shows as 1; once remaining
        // reaches zero or below, the state is Expired with 0 days.
        var remaining = AsUtc(row.ExpiresAtUtc) - serverUtc;
        var days = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
        return remaining > TimeSpan.Zero
            ? new InstallationStateDto(
                TrialStatus.Active,
                AsUtc(row.StartedAtUtc),
                AsUtc(row.ExpiresAtUtc),
                serverUtc,
                days,
                $"Prueba integral activa: {days} día(s) restante(s).")
            : new InstallationStateDto(
                TrialStatus.Expired,
                AsUtc(row.StartedAtUtc),
                AsUtc(row.ExpiresAtUtc),
                serverUtc,
                0,
                "La prueba integral terminó. PRIBEREN continuará en modo de sólo lectura.");
    }

    /// <summary>
    /// Runs once per database: it validates input, refuses if a row or any master account already
    /// exists, and creates all records in one transaction. The plain recovery code is returned only
    /// from here.
    /// </summary>
    public async Task<InitialSetupResult> CompleteSetupAsync(InitialSetupRequest request)
    {
        ValidateSetupRequest(request);
        using var systemWrite = _writeGuard.AllowSystemWrites();
        // A master account without a row also blocks setup, because MigrateLegacyInstallationAsync
        // treats that case as an already configured installation.
        if (await ReadInstallationAsync() is not null || await _context.Usuarios.AnyAsync(user => user.EsCuentaMaestra))
        {
            throw new InvalidOperationException("La configuración inicial ya fue completada.");
        }

        // The trimmed user name and email are both checked for uniqueness and stored; the same
        // email goes on the institution and the administrator.
        var normalizedUser = request.UserName.Trim();
        var normalizedEmail = request.Email.Trim();
        if (await _context.Usuarios.AnyAsync(user => user.UsuarioLogin == normalizedUser || user.Correo == normalizedEmail))
        {
            throw new InvalidOperationException("El usuario o correo ya está registrado.");
        }

        // SingleAsync throws unless exactly one role named "Administrador" exists.
        var administratorRole = await _context.Roles.SingleAsync(role => role.NombreRol == "Administrador");
        // Only the hash of the normalized code is stored, so the dashes shown to the user do not
        // matter when the code is typed back in.
        var recoveryCode = GenerateRecoveryCode();
        var recoveryHash = PasswordHasher.HashPassword(NormalizeRecoveryCode(recoveryCode));

        var serverUtc = await GetServerUtcAsync();
        // Resolved before the transaction: either an earlier trial continued from the local store
        // or a new seven-day trial starting at server time.
        var trial = ResolveTrial(serverUtc);
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            var institution = new Institucion
            {
                Nombre = request.InstitutionName.Trim(),
                Correo = normalizedEmail,
                Activo = true,
                FechaCreacion = serverUtc
            };
            _context.Instituciones.Add(institution);
            // Each SaveChangesAsync runs before the next entity is built, because the following
            // record needs the identity value just generated (InstitucionId, then UsuarioId).
            await _context.SaveChangesAsync();
            var administrator = new Usuario
            {
                InstitucionId = institution.InstitucionId,
                NombreCompleto = request.AdministratorName.Trim(),
                UsuarioLogin = normalizedUser,
                Correo = normalizedEmail,
                PasswordHash = PasswordHasher.HashPassword(request.Password),
                Activo = true,
                Bloqueado = false,
                IntentosFallidos = 0,
                EsCuentaMaestra = true,
                RequiereCambioPassword = false,
                FechaCreacion = serverUtc
            };
            _context.Usuarios.Add(administrator);
            await _context.SaveChangesAsync();
            _context.UsuarioRoles.Add(new UsuarioRol
            {
                UsuarioId = administrator.UsuarioId,
                RolId = administratorRole.RolId
            });
            await _context.SaveChangesAsync();

            // The raw insert runs on the same connection and inside the EF transaction, so the
            // row, the user and the institution commit or roll back together.
            await _context.Database.ExecuteSqlRawAsync(
                InsertInstallationSql,
                new SqlParameter("@VersionEsquema", SchemaVersion),
                new SqlParameter("@InstitucionId", institution.InstitucionId),
                new SqlParameter("@AdministradorUsuarioId", administrator.UsuarioId),
                new SqlParameter("@EquipoId", trial.EquipmentId),
                DateTime2Parameter("@InicioUtc", trial.StartedAtUtc),
                DateTime2Parameter("@FinUtc", trial.ExpiresAtUtc),
                new SqlParameter("@Firma", trial.Proof),
                new SqlParameter("@RecoveryHash", recoveryHash),
                DateTime2Parameter("@ServidorUtc", serverUtc));
            await transaction.CommitAsync();
        }
        catch
        {
            // Clearing the change tracker drops the rolled-back entities, so a later
            // SaveChangesAsync on this shared context does not try to insert them again.
            await transaction.RollbackAsync();
            _context.ChangeTracker.Clear();
            throw;
        }

        // The local copy is written only after commit, with its last-seen time set to the setup
        // time.
        _localStore.TrySave(new LocalTrialRecord(
            1,
            ProductId,
            trial.EquipmentId,
            new DateTimeOffset(trial.StartedAtUtc, TimeSpan.Zero),
            new DateTimeOffset(trial.ExpiresAtUtc, TimeSpan.Zero),
            new DateTimeOffset(serverUtc, TimeSpan.Zero),
            trial.Proof));
        return new InitialSetupResult(recoveryCode, trial.ExpiresAtUtc);
    }

    /// <summary>
    /// Resets the master account's password with the email plus recovery code. Failed and locked
    /// attempts are committed before the exception is thrown, so the counter persists; a successful
    /// reset rotates the recovery code.
    /// </summary>
    public async Task<RecoveryAccessResult> RecoverAdministratorAsync(
        string email,
        string recoveryCode,
        string newPassword,
        string confirmation)
    {
        // A null email becomes empty and cannot match; the code is normalized exactly as it was
        // before hashing.
        var normalizedEmail = (email ?? string.Empty).Trim();
        var normalizedRecoveryCode = NormalizeRecoveryCode(recoveryCode);
        if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Las contraseñas no coinciden.");
        }

        using var systemWrite = _writeGuard.AllowSystemWrites();
        // Serializable isolation keeps the read of the failure counter and its update from
        // interleaving with another recovery attempt.
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        // Set after every commit, so the catch block does not roll back a transaction that already
        // committed its audit entry or counter update.
        var committed = false;
        try
        {
            var serverUtc = await GetServerUtcAsync();
            var row = await ReadInstallationAsync() ?? throw new InvalidOperationException("La instalación no está configurada.");
            var administrator = await _context.Usuarios.SingleAsync(user =>
                user.UsuarioId == row.AdministratorUserId && user.EsCuentaMaestra);
            // While locked, no credentials are checked; only an audit entry is committed. The
            // minutes shown are never below 1.
            if (RecoverySecurityPolicy.IsCurrentlyLocked(row.RecoveryBlockedUntilUtc, serverUtc))
            {
                var remaining = RecoverySecurityPolicy.RemainingLockMinutes(row.RecoveryBlockedUntilUtc, serverUtc);
                _context.AuditoriaSistema.Add(new AuditoriaSistema
                {
                    UsuarioId = administrator.UsuarioId,
                    Modulo = "Seguridad",
                    Accion = "Recuperación bloqueada",
                    TablaAfectada = "InstalacionesSistema",
                    RegistroId = "1",
                    ValorNuevo = $"BloqueadoHastaUtc={row.RecoveryBlockedUntilUtc:O}",
                    Equipo = Environment.MachineName,
                    Fecha = serverUtc
                });
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                committed = true;
                throw new InvalidOperationException(
                    $"La recuperación está bloqueada temporalmente. Intente nuevamente en {Math.Max(1, remaining)} minuto(s).");
            }

            var emailMatches = string.Equals(administrator.Correo, normalizedEmail, StringComparison.OrdinalIgnoreCase);
            var codeValid = PasswordHasher.VerifyPassword(normalizedRecoveryCode, row.RecoveryCodeHash);
            if (!emailMatches || !codeValid)
            {
                // The stored count carries over only when no lock time has ever been recorded;
                // once a lock exists but has passed, counting restarts from 0.
                var failure = RecoverySecurityPolicy.RegisterFailure(
                    row.RecoveryBlockedUntilUtc is null ? row.RecoveryFailedAttempts : 0,
                    serverUtc);
                // The counter, the lock time and the attempt time are written in one statement,
                // committed together with the audit entry before the generic error is thrown.
                await _context.Database.ExecuteSqlRawAsync(
                    """
                    UPDATE dbo.InstalacionesSistema
                    SET RecoveryIntentosFallidos = @Intentos,
                        RecoveryBloqueadoHastaUtc = @BloqueadoHastaUtc,
                        RecoveryUltimoIntentoUtc = @ServidorUtc
                    WHERE InstalacionId = 1;
                    """,
                    new SqlParameter("@Intentos", failure.FailedAttempts),
                    NullableDateTime2Parameter("@BloqueadoHastaUtc", failure.LockedUntilUtc),
                    DateTime2Parameter("@ServidorUtc", serverUtc));
                _context.AuditoriaSistema.Add(new AuditoriaSistema
                {
                    UsuarioId = administrator.UsuarioId,
                    Modulo = "Seguridad",
                    Accion = failure.LockedUntilUtc is null
                        ? "Recuperación rechazada"
                        : "Recuperación bloqueada por intentos fallidos",
                    TablaAfectada = "InstalacionesSistema",
                    RegistroId = "1",
                    ValorNuevo = $"IntentosFallidos={failure.FailedAttempts}",
                    Equipo = Environment.MachineName,
                    Fecha = serverUtc
                });
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                committed = true;
                throw new InvalidOperationException("El correo o código de recuperación no es válido.");
            }

            // Policy and reuse checks come after the code check, and their exceptions roll the
            // transaction back, so these failures do not change the counter.
            var passwordError = PasswordPolicy.Validate(newPassword, administrator.UsuarioLogin);
            if (passwordError is not null)
            {
                throw new InvalidOperationException(passwordError);
            }

            if (PasswordHasher.VerifyPassword(newPassword, administrator.PasswordHash))
            {
                throw new InvalidOperationException("La nueva contraseña debe ser diferente a la actual.");
            }

            // A successful reset also unlocks the account, clears its failed logins and lock time,
            // and replaces the recovery hash so the used code stops working.
            var newRecoveryCode = GenerateRecoveryCode();
            administrator.PasswordHash = PasswordHasher.HashPassword(newPassword);
            administrator.Bloqueado = false;
            administrator.BloqueadoHasta = null;
            administrator.IntentosFallidos = 0;
            administrator.RequiereCambioPassword = false;
            // Resetting the counter and clearing the lock here is what lets a later wrong attempt
            // start counting from zero.
            await _context.Database.ExecuteSqlRawAsync(
                """
                UPDATE dbo.InstalacionesSistema
                SET RecoveryCodeHash = @RecoveryHash,
                    RecoveryIntentosFallidos = 0,
                    RecoveryBloqueadoHastaUtc = NULL,
                    RecoveryUltimoIntentoUtc = @ServidorUtc
                WHERE InstalacionId = 1;
                """,
                new SqlParameter("@RecoveryHash", PasswordHasher.HashPassword(NormalizeRecoveryCode(newRecoveryCode))),
                DateTime2Parameter("@ServidorUtc", serverUtc));
            _context.AuditoriaSistema.Add(new AuditoriaSistema
            {
                UsuarioId = administrator.UsuarioId,
                Modulo = "Seguridad",
                Accion = "Recuperación de cuenta maestra",
                TablaAfectada = "Usuarios",
                RegistroId = administrator.UsuarioId.ToString(CultureInfo.InvariantCulture),
                ValorNuevo = "Contraseña restablecida y código de recuperación rotado",
                Equipo = Environment.MachineName,
                Fecha = serverUtc
            });
            await _context.SaveChangesAsync();
            // The user changes and the audit entry go in through SaveChangesAsync, and the raw
            // recovery update is already in the same transaction, so all of it commits at once.
            await transaction.CommitAsync();
            committed = true;
            return new RecoveryAccessResult(administrator.UsuarioLogin, newRecoveryCode);
        }
        catch
        {
            if (!committed)
            {
                await transaction.RollbackAsync();
            }
            // The tracker is cleared on every failure path, including the committed ones, so no
            // tracked changes to the administrator carry over in this context.
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Chooses the trial for setup. A local record is reused only if it is for this product,
    /// belongs to this machine and carries a valid proof, so a repeated setup on the same machine
    /// continues the earlier window instead of starting a new one.
    /// </summary>
    private TrialReceipt ResolveTrial(DateTime serverUtc)
    {
        var equipmentId = LicenciaService.ObtenerEquipoIdActual();
        var key = ProductKeyRegistry.GetOfficial(ProductId);
        if (_localStore.TryLoad(out var localTrial)
            && localTrial is not null
            && string.Equals(localTrial.ProductId, ProductId, StringComparison.Ordinal)
            && string.Equals(
                HardwareFingerprint.Normalize(localTrial.EquipmentId),
                HardwareFingerprint.Normalize(equipmentId),
                StringComparison.Ordinal)
            && TrialReceiptProtector.VerifyProof(
                key,
                ProductId,
                localTrial.EquipmentId,
                localTrial.StartedAtUtc,
                localTrial.ExpiresAtUtc,
                localTrial.Proof))
        {
            // A reused local trial also brings its last-seen time, so a server clock too far
            // behind it stops setup.
            if (serverUtc < localTrial.LastSeenUtc.UtcDateTime.AddMinutes(-ClockRollbackToleranceMinutes))
            {
                throw new InvalidOperationException("La fecha del equipo es anterior a la última ejecución registrada. Sincronice Windows y SQL Server.");
            }

            return new TrialReceipt(
                localTrial.EquipmentId,
                localTrial.StartedAtUtc.UtcDateTime,
                localTrial.ExpiresAtUtc.UtcDateTime,
                localTrial.Proof);
        }

        // New trial example: a server time of 10:00 UTC on day D gives a start of D 10:00 and an
        // end of D+7 10:00, both signed together with this machine's equipment id.
        var startedUtc = AsUtc(serverUtc);
        var expiresUtc = startedUtc.AddDays(TrialDays);
        var proof = TrialReceiptProtector.CreateProof(
            key,
            ProductId,
            equipmentId,
            new DateTimeOffset(startedUtc, TimeSpan.Zero),
            new DateTimeOffset(expiresUtc, TimeSpan.Zero));
        return new TrialReceipt(equipmentId, startedUtc, expiresUtc, proof);
    }

    /// <summary>
    /// Does nothing if the row exists or no master account exists. Otherwise it inserts a row for
    /// the lowest-id master account with a signed trial that ends at the current server time, so
    /// that installation reads as Expired afterwards.
    /// </summary>
    private async Task MigrateLegacyInstallationAsync()
    {
        if (await ReadInstallationAsync() is not null)
        {
            return;
        }

        var administrator = await _context.Usuarios
            .AsNoTracking()
            .OrderBy(user => user.UsuarioId)
            .FirstOrDefaultAsync(user => user.EsCuentaMaestra);
        if (administrator is null)
        {
            return;
        }

        var serverUtc = await GetServerUtcAsync();
        var equipmentId = LicenciaService.ObtenerEquipoIdActual();
        // Example: a server time of day D 09:00 gives a start of D-7 09:00 and an end of D 09:00,
        // so remaining time is at most zero on the next check.
        var startedUtc = serverUtc.AddDays(-TrialDays);
        var expiresUtc = serverUtc;
        var proof = TrialReceiptProtector.CreateProof(
            ProductKeyRegistry.GetOfficial(ProductId),
            ProductId,
            equipmentId,
            new DateTimeOffset(startedUtc, TimeSpan.Zero),
            new DateTimeOffset(expiresUtc, TimeSpan.Zero));
        var recoveryCode = GenerateRecoveryCode();

        // A null institution id is sent as DBNull; ReadInstallationAsync later reads such a null
        // as 0.
        await _context.Database.ExecuteSqlRawAsync(
            InsertInstallationSql,
            new SqlParameter("@VersionEsquema", SchemaVersion),
            new SqlParameter("@InstitucionId", administrator.InstitucionId ?? (object)DBNull.Value),
            new SqlParameter("@AdministradorUsuarioId", administrator.UsuarioId),
            new SqlParameter("@EquipoId", equipmentId),
            DateTime2Parameter("@InicioUtc", startedUtc),
            DateTime2Parameter("@FinUtc", expiresUtc),
            new SqlParameter("@Firma", proof),
            new SqlParameter("@RecoveryHash", PasswordHasher.HashPassword(NormalizeRecoveryCode(recoveryCode))),
            DateTime2Parameter("@ServidorUtc", serverUtc));
    }

    /// <summary>
    /// Reads row 1 with a raw command and returns null when it is missing. The connection is opened
    /// only if it was closed and is then closed again, so an open EF connection or transaction
    /// stays as it was.
    /// </summary>
    private async Task<InstallationRow?> ReadInstallationAsync()
    {
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var command = connection.CreateCommand();
            // SqlClient rejects a command on a connection that has a pending local transaction
            // unless the command is bound to it, so the current EF transaction is attached when
            // there is one.
            if (_context.Database.CurrentTransaction is not null)
            {
                command.Transaction = _context.Database.CurrentTransaction.GetDbTransaction();
            }
            command.CommandText =
                """
                SELECT TOP 1
                    ConfiguracionCompletada,
                    ISNULL(InstitucionId, 0),
                    ISNULL(AdministradorUsuarioId, 0),
                    TrialEquipoId,
                    TrialInicioUtc,
                    TrialFinUtc,
                    TrialFirma,
                    RecoveryCodeHash,
                    UltimaValidacionUtc,
                    RecoveryIntentosFallidos,
                    RecoveryBloqueadoHastaUtc
                FROM dbo.InstalacionesSistema
                WHERE InstalacionId = 1;
                """;
            await using var reader = await command.ExecuteReaderAsync();
            // No row means setup has not happened yet and migration has not run or found nothing
            // to migrate.
            if (!await reader.ReadAsync())
            {
                return null;
            }

            // Column order must match the SELECT above; only the lock time is read as nullable,
            // and it is stamped as UTC like the other times.
            return new InstallationRow(
                reader.GetBoolean(0),
                reader.GetInt32(1),
                reader.GetInt32(2),
                reader.GetString(3),
                reader.GetDateTime(4),
                reader.GetDateTime(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetDateTime(8),
                reader.GetInt32(9),
                reader.IsDBNull(10) ? null : AsUtc(reader.GetDateTime(10)));
        }
        finally
        {
            if (close)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// The trial, rollback and lockout checks all use this database-server time instead of the
    /// local clock; it follows the same open, enlist and close pattern as ReadInstallationAsync.
    /// </summary>
    private async Task<DateTime> GetServerUtcAsync()
    {
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var command = connection.CreateCommand();
            if (_context.Database.CurrentTransaction is not null)
            {
                command.Transaction = _context.Database.CurrentTransaction.GetDbTransaction();
            }
            command.CommandText = "SELECT SYSUTCDATETIME();";
            var value = await command.ExecuteScalarAsync() ?? throw new InvalidOperationException("SQL Server no devolvió la fecha UTC.");
            // SYSUTCDATETIME comes back as a DateTime with no kind set, so it is marked as UTC
            // before any comparison.
            return AsUtc((DateTime)value);
        }
        finally
        {
            if (close)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Sets the baseline that the next GetStateCoreAsync compares against for clock rollback.
    /// </summary>
    private async Task UpdateLastValidationAsync(DateTime serverUtc)
    {
        await _context.Database.ExecuteSqlRawAsync(
            "UPDATE dbo.InstalacionesSistema SET UltimaValidacionUtc = @ServidorUtc WHERE InstalacionId = 1;",
            DateTime2Parameter("@ServidorUtc", serverUtc));
    }

    /// <summary>
    /// True only for the newest activation row that is marked active, has not expired, and matches
    /// this machine's normalized equipment id, and whose serial, expiry and receipt all verify.
    /// </summary>
    private async Task<bool> HasVerifiedActiveLicenseForCurrentEquipmentAsync(DateTime serverUtc)
    {
        var equipmentId = HardwareFingerprint.Normalize(LicenciaService.ObtenerEquipoIdActual());
        var key = ProductKeyRegistry.GetOfficial(ProductId);

        var connection = _context.Database.GetDbConnection();
        var close = connection.State != ConnectionState.Open;
        if (close)
        {
            await connection.OpenAsync();
        }

        try
        {
            await using var command = connection.CreateCommand();
            if (_context.Database.CurrentTransaction is not null)
            {
                command.Transaction = _context.Database.CurrentTransaction.GetDbTransaction();
            }
            command.CommandText =
                """
                SELECT TOP 1
                    SerialActivado,
                    FechaActivacion,
                    FechaExpiracion,
                    ISNULL(FirmaActivacion, ''),
                    ISNULL(VersionEsquema, 1)
                FROM dbo.ActivacionesSistema
                WHERE Estado = N'Activada'
                  AND FechaExpiracion >= @ServidorUtc
                  AND EquipoId = @EquipoId
                ORDER BY ActivacionId DESC;
                """;
            // The time parameter is typed explicitly as DateTime2 when the provider is SqlClient;
            // the equipment id parameter keeps the type the provider infers.
            var serverParameter = command.CreateParameter();
            serverParameter.ParameterName = "@ServidorUtc";
            if (serverParameter is SqlParameter sqlServerParameter)
            {
                sqlServerParameter.SqlDbType = SqlDbType.DateTime2;
            }
            serverParameter.Value = serverUtc;
            command.Parameters.Add(serverParameter);
            var equipmentParameter = command.CreateParameter();
            equipmentParameter.ParameterName = "@EquipoId";
            equipmentParameter.Value = equipmentId;
            command.Parameters.Add(equipmentParameter);

            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return false;
            }

            // ISNULL in the query turns a missing signature into an empty string and a missing
            // schema version into 1, and both are rejected by the check below.
            var serial = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            var issuedUtc = AsUtc(reader.GetDateTime(1));
            var expiresUtc = AsUtc(reader.GetDateTime(2));
            var proof = reader.GetString(3);
            var schemaVersion = reader.GetInt32(4);
            if (schemaVersion < 2 || string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(proof))
            {
                return false;
            }

            var license = new LicenseValidator(key).Validate(
                serial,
                ProductId,
                equipmentId,
                new DateTimeOffset(serverUtc, TimeSpan.Zero),
                LicenseValidationMode.Activation);
            // Rows that fail validation, carry no payload, or hold the seven-day demo type do not
            // count as a license.
            if (!license.IsValid || license.Payload is null || string.Equals(license.Payload.LicenseType, "DEMO7", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var issuedOffset = new DateTimeOffset(issuedUtc, TimeSpan.Zero);
            // The expiry worked out from the license and the stored activation time must equal the
            // stored expiry exactly and still lie in the future.
            var effectiveExpires = LicenseEntitlementPolicy.ResolveExpiration(license.Payload, issuedOffset);
            if (effectiveExpires.UtcDateTime != expiresUtc
                || effectiveExpires <= new DateTimeOffset(serverUtc, TimeSpan.Zero))
            {
                return false;
            }

            // The final result rests on the receipt signature over product, machine, serial and
            // both instants.
            return ActivationReceiptProtector.VerifyProof(
                key,
                ProductId,
                equipmentId,
                serial,
                issuedOffset,
                effectiveExpires,
                proof);
        }
        finally
        {
            if (close)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Restores the database trial fields from the local copy when that copy is for this product
    /// and this machine, the row also belongs to this machine, the clock has not been rolled back
    /// past the copy's last-seen time, and the copy's proof verifies.
    /// </summary>
    private async Task<bool> TryRepairTrialProofFromLocalStoreAsync(InstallationRow row, DateTime serverUtc)
    {
        if (!_localStore.TryLoad(out var localTrial) || localTrial is null)
        {
            return false;
        }

        var currentEquipmentId = HardwareFingerprint.Normalize(LicenciaService.ObtenerEquipoIdActual());
        var rowEquipmentId = HardwareFingerprint.Normalize(row.EquipmentId);
        var localEquipmentId = HardwareFingerprint.Normalize(localTrial.EquipmentId);
        if (!string.Equals(localTrial.ProductId, ProductId, StringComparison.Ordinal)
            || !string.Equals(localEquipmentId, currentEquipmentId, StringComparison.Ordinal)
            || !string.Equals(rowEquipmentId, currentEquipmentId, StringComparison.Ordinal))
        {
            return false;
        }

        if (serverUtc < localTrial.LastSeenUtc.UtcDateTime.AddMinutes(-ClockRollbackToleranceMinutes))
        {
            return false;
        }

        var key = ProductKeyRegistry.GetOfficial(ProductId);
        var localProofIsValid = TrialReceiptProtector.VerifyProof(
            key,
            ProductId,
            localTrial.EquipmentId,
            localTrial.StartedAtUtc,
            localTrial.ExpiresAtUtc,
            localTrial.Proof);
        if (!localProofIsValid)
        {
            return false;
        }

        // Dates may differ by at most one minute in either direction. Example: a row start of
        // 10:00:30 and a local start of 10:00:00 differ by 30 seconds and pass; 10:01:30 would
        // fail.
        var startedDelta = (localTrial.StartedAtUtc.UtcDateTime - AsUtc(row.StartedAtUtc)).Duration();
        var expiresDelta = (localTrial.ExpiresAtUtc.UtcDateTime - AsUtc(row.ExpiresAtUtc)).Duration();
        if (startedDelta > TimeSpan.FromMinutes(1) || expiresDelta > TimeSpan.FromMinutes(1))
        {
            return false;
        }

        // Writes the local dates and proof, not the row's, together with the normalized current
        // equipment id, and moves the validation baseline forward.
        await _context.Database.ExecuteSqlRawAsync(
            """
            UPDATE dbo.InstalacionesSistema
            SET TrialEquipoId = @EquipoId,
                TrialInicioUtc = @InicioUtc,
                TrialFinUtc = @FinUtc,
                TrialFirma = @Firma,
                UltimaValidacionUtc = @ServidorUtc
            WHERE InstalacionId = 1;
            """,
            new SqlParameter("@EquipoId", currentEquipmentId),
            DateTime2Parameter("@InicioUtc", localTrial.StartedAtUtc.UtcDateTime),
            DateTime2Parameter("@FinUtc", localTrial.ExpiresAtUtc.UtcDateTime),
            new SqlParameter("@Firma", localTrial.Proof),
            DateTime2Parameter("@ServidorUtc", serverUtc));
        return true;
    }

    /// <summary>
    /// Re-signs the row's existing start and end for the normalized current equipment id. It is
    /// called only after HasVerifiedActiveLicenseForCurrentEquipmentAsync returns true.
    /// </summary>
    private async Task RepairTrialProofForLicensedInstallationAsync(InstallationRow row, DateTime serverUtc)
    {
        var currentEquipmentId = HardwareFingerprint.Normalize(LicenciaService.ObtenerEquipoIdActual());
        var key = ProductKeyRegistry.GetOfficial(ProductId);
        var proof = TrialReceiptProtector.CreateProof(
            key,
            ProductId,
            currentEquipmentId,
            new DateTimeOffset(AsUtc(row.StartedAtUtc), TimeSpan.Zero),
            new DateTimeOffset(AsUtc(row.ExpiresAtUtc), TimeSpan.Zero));

        await _context.Database.ExecuteSqlRawAsync(
            """
            UPDATE dbo.InstalacionesSistema
            SET TrialEquipoId = @EquipoId,
                TrialFirma = @Firma,
                UltimaValidacionUtc = @ServidorUtc
            WHERE InstalacionId = 1;
            """,
            new SqlParameter("@EquipoId", currentEquipmentId),
            new SqlParameter("@Firma", proof),
            DateTime2Parameter("@ServidorUtc", serverUtc));
    }

    /// <summary>
    /// Checks fields in order and throws on the first failure: institution name at least 3 trimmed
    /// characters, administrator name at least 5, user name at least 4, then email, password policy
    /// and confirmation.
    /// </summary>
    private static void ValidateSetupRequest(InitialSetupRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InstitutionName) || request.InstitutionName.Trim().Length < 3)
        {
            throw new InvalidOperationException("Ingrese el nombre completo de la institución.");
        }

        if (string.IsNullOrWhiteSpace(request.AdministratorName) || request.AdministratorName.Trim().Length < 5)
        {
            throw new InvalidOperationException("Ingrese el nombre completo del administrador.");
        }

        if (string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Trim().Length < 4)
        {
            throw new InvalidOperationException("El usuario debe tener al menos 4 caracteres.");
        }

        // The email is accepted if MailAddress can parse it after trimming; its parse errors
        // become the same user-facing message.
        try
        {
            _ = new MailAddress(request.Email.Trim());
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            throw new InvalidOperationException("Ingrese un correo electrónico válido.");
        }

        // The policy gets the password and the user name as they were entered.
        var passwordError = PasswordPolicy.Validate(request.Password, request.UserName);
        if (passwordError is not null)
        {
            throw new InvalidOperationException(passwordError);
        }

        if (!string.Equals(request.Password, request.PasswordConfirmation, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Las contraseñas no coinciden.");
        }
    }

    /// <summary>
    /// Builds a 20-symbol code from a 32-symbol set with the cryptographic generator, giving 100
    /// random bits, and formats it as four dash-separated groups of five, for example
    /// XXXXX-XXXXX-XXXXX-XXXXX.
    /// </summary>
    private static string GenerateRecoveryCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var bytes = new char[20];
        for (var index = 0; index < bytes.Length; index++)
        {
            bytes[index] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        var raw = new string(bytes);
        return $"{raw[..5]}-{raw[5..10]}-{raw[10..15]}-{raw[15..20]}";
    }

    /// <summary>
    /// Keeps letters and digits and uppercases them, so dashes, spaces and case do not matter; null
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeRecoveryCode(string value) =>
        new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Only relabels the kind and does not shift the value, so a Local or Unspecified value keeps
    /// its clock reading and is treated as UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) =>
        value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// The explicit DateTime2 type keeps full precision; a plain SqlParameter with a DateTime value
    /// is typed as the older datetime, which rounds to about 3 ms.
    /// </summary>
    private static SqlParameter DateTime2Parameter(string name, DateTime value) =>
        new(name, SqlDbType.DateTime2) { Value = AsUtc(value) };

    /// <summary>
    /// A null value is sent as DBNull, which clears the recovery lock column.
    /// </summary>
    private static SqlParameter NullableDateTime2Parameter(string name, DateTime? value) =>
        new(name, SqlDbType.DateTime2) { Value = value is null ? DBNull.Value : AsUtc(value.Value) };

    /// <summary>
    /// Disposes only the semaphore; the injected context and write guard are left alone.
    /// </summary>
    public void Dispose() => _stateLock.Dispose();

    /// <summary>
    /// The trial chosen by ResolveTrial for setup: equipment id, UTC start and end, and the
    /// signature over them.
    /// </summary>
    private sealed record TrialReceipt(string EquipmentId, DateTime StartedAtUtc, DateTime ExpiresAtUtc, string Proof);

    /// <summary>
    /// Typed view of row 1 in the order ReadInstallationAsync selects it; institution and
    /// administrator ids are 0 when the column is null.
    /// </summary>
    private sealed record InstallationRow(
        bool SetupCompleted,
        int InstitutionId,
        int AdministratorUserId,
        string EquipmentId,
        DateTime StartedAtUtc,
        DateTime ExpiresAtUtc,
        string Proof,
        string RecoveryCodeHash,
        DateTime LastValidationUtc,
        int RecoveryFailedAttempts,
        DateTime? RecoveryBlockedUntilUtc);
}
