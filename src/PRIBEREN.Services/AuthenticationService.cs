/*
 * Checks login credentials against stored user rows and records each outcome in the security audit
 * table, inside a serializable transaction with system writes allowed. AuthenticateAsync reads the
 * database server's UTC clock once and loads the user with roles and permissions. It then applies
 * the lock rules, verifies the password, updates the failure counters or lock state, and returns a
 * status. When the account needs a new password, it issues a ticket that
 * CompleteRequiredPasswordChangeAsync later consumes for the same user id before it stores the new
 * hash. Both public methods roll back and clear the change tracker on any exception, so no
 * half-applied entity state stays on the shared context.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace PRIBEREN.Services;

public sealed class AuthenticationService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PasswordChangeTicketStore _ticketStore;
    /// <summary>
    /// Hash of 32 random bytes written as hex, built once per instance. It stands in for the stored
    /// hash when no user matches, so a full password verification still runs.
    /// </summary>
    private readonly string _dummyPasswordHash;

    public AuthenticationService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        PasswordChangeTicketStore ticketStore)
    {
        _context = context;
        _writeGuard = writeGuard;
        _ticketStore = ticketStore;
        _dummyPasswordHash = PasswordHasher.HashPassword(Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
    }

    public async Task<AuthenticationResult> AuthenticateAsync(
        string userName,
        string password,
        CancellationToken cancellationToken = default)
    {
        var normalizedUser = (userName ?? string.Empty).Trim();
        var suppliedPassword = password ?? string.Empty;
        // The server time is read before the transaction starts. This single value is used for
        // every lock check, ticket and audit timestamp in the call.
        var serverUtc = await GetServerUtcAsync(cancellationToken);

        // Declared before the transaction, so this scope is disposed after the transaction on
        // every exit path.
        using var systemWrite = _writeGuard.AllowSystemWrites();
        // Serializable isolation keeps the read of IntentosFallidos and its later update inside
        // one locked unit until commit.
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        try
        {
            var user = await LoadUserAsync(normalizedUser, cancellationToken);

            // The lock check comes before password verification, so a locked account gets Locked
            // even when the password is correct.
            if (user is not null && LoginSecurityPolicy.IsCurrentlyLocked(
                user.Bloqueado,
                user.BloqueadoHasta,
                serverUtc))
            {
                AddAudit(
                    user.UsuarioId,
                    "Inicio de sesión bloqueado",
                    user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    null,
                    user.BloqueadoHasta.HasValue
                        ? $"BloqueadoHastaUtc={AsUtc(user.BloqueadoHasta.Value):O}"
                        : "Bloqueo administrativo sin vencimiento",
                    serverUtc);
                // The blocked attempt is saved and committed so the audit row persists. The
                // failure counter is left unchanged here.
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                var remainingMinutes = LoginSecurityPolicy.RemainingLockMinutes(
                    user.BloqueadoHasta,
                    serverUtc);
                // If RemainingLockMinutes yields 0 or less for a lock that ends within seconds,
                // the message still says 1 minute.
                var lockedMessage = user.BloqueadoHasta.HasValue
                    ? $"La cuenta está bloqueada temporalmente. Intente nuevamente en {Math.Max(1, remainingMinutes)} minuto(s)."
                    : "La cuenta está bloqueada por un administrador.";
                return new AuthenticationResult(
                    AuthenticationStatus.Locked,
                    lockedMessage,
                    null,
                    user.BloqueadoHasta.HasValue ? AsUtc(user.BloqueadoHasta.Value) : null);
            }

            if (user is not null && user.Bloqueado)
            {
                // If the bounded lock has expired but has not yet been persisted
                // as cleared, reset it before evaluating the new credentials.
                if (user.BloqueadoHasta.HasValue)
                {
                    user.Bloqueado = false;
                    user.BloqueadoHasta = null;
                    // Resetting the counter makes failures after an expired lock count from zero,
                    // not from the value that caused the lock.
                    user.IntentosFallidos = 0;
                }
            }

            // Verification runs on every path, including unknown and inactive users, so the same
            // hashing work happens whether or not the name exists.
            var passwordMatches = PasswordHasher.VerifyPassword(
                suppliedPassword,
                user?.PasswordHash ?? _dummyPasswordHash);

            // An inactive account is rejected even with the right password, and the caller gets
            // the same status and message as for a wrong password.
            if (user is null || !user.Activo || !passwordMatches)
            {
                if (user is not null && user.Activo)
                {
                    // Only existing active users accumulate failures. RegisterFailure derives the
                    // new count, lock flag and lock end from the current count and server time.
                    var failure = LoginSecurityPolicy.RegisterFailure(
                        user.IntentosFallidos,
                        serverUtc);
                    user.IntentosFallidos = failure.FailedAttempts;
                    user.Bloqueado = failure.IsLocked;
                    user.BloqueadoHasta = failure.LockedUntilUtc;
                    AddAudit(
                        user.UsuarioId,
                        failure.IsLocked ? "Cuenta bloqueada por intentos fallidos" : "Inicio de sesión rechazado",
                        user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        null,
                        $"IntentosFallidos={failure.FailedAttempts}",
                        serverUtc);
                }
                else if (user is not null)
                {
                    AddAudit(
                        user.UsuarioId,
                        "Inicio de sesión rechazado",
                        user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        null,
                        "Cuenta inactiva",
                        serverUtc);
                }
                else
                {
                    // With no matching user there is no id to log, so the record id is the login
                    // fingerprint, never the raw typed name.
                    AddAudit(
                        null,
                        "Inicio de sesión rechazado",
                        LoginFingerprint(normalizedUser),
                        null,
                        "Usuario no reconocido",
                        serverUtc);
                }

                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return new AuthenticationResult(
                    AuthenticationStatus.InvalidCredentials,
                    "Usuario o contraseña incorrectos.");
            }

            // Success clears all lock state and stamps UltimoAcceso. These changes are saved
            // together with whichever audit row follows.
            user.IntentosFallidos = 0;
            user.Bloqueado = false;
            user.BloqueadoHasta = null;
            user.UltimoAcceso = serverUtc;
            // Mapped before branching, so both the success result and the password-change result
            // carry the same roles and permissions.
            var authenticatedUser = MapUser(user);

            if (user.RequiereCambioPassword)
            {
                // The caller must consume this subject-bound ticket through the
                // required-change flow; another successful login only issues a fresh one.
                var ticket = _ticketStore.Issue(user.UsuarioId, serverUtc);
                AddAudit(
                    user.UsuarioId,
                    "Credencial validada; cambio de contraseña requerido",
                    user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    null,
                    null,
                    serverUtc);
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);

                return new AuthenticationResult(
                    AuthenticationStatus.PasswordChangeRequired,
                    "Debe cambiar la contraseña inicial antes de entrar a PRIBEREN.",
                    authenticatedUser,
                    PasswordChangeTicket: ticket);
            }

            AddAudit(
                user.UsuarioId,
                "Inicio de sesión",
                user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                null,
                null,
                serverUtc);
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return new AuthenticationResult(
                AuthenticationStatus.Success,
                "Acceso autorizado.",
                authenticatedUser);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    public async Task<AuthenticatedUserDto> CompleteRequiredPasswordChangeAsync(
        int userId,
        string ticket,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        // Null inputs become empty strings, so they go through the policy and comparison checks
        // rather than failing on null.
        var password = newPassword ?? string.Empty;
        var passwordConfirmation = confirmation ?? string.Empty;
        var serverUtc = await GetServerUtcAsync(cancellationToken);

        using var systemWrite = _writeGuard.AllowSystemWrites();
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        try
        {
            var user = await LoadUserByIdAsync(userId, cancellationToken)
                ?? throw new InvalidOperationException("La cuenta ya no está disponible.");

            // The checks run in order: password policy against the login name, exact ordinal match
            // with the confirmation, difference from the current password, then the ticket.
            var policyError = PasswordPolicy.Validate(password, user.UsuarioLogin);
            if (policyError is not null)
            {
                throw new InvalidOperationException(policyError);
            }

            if (!string.Equals(password, passwordConfirmation, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Las contraseñas no coinciden.");
            }

            // Rejects a new password that verifies against the current hash, meaning it is the
            // same password.
            if (PasswordHasher.VerifyPassword(password, user.PasswordHash))
            {
                throw new InvalidOperationException("La nueva contraseña debe ser diferente a la actual.");
            }

            // Consume only after the remaining checks have passed, so a failed
            // check leaves the ticket usable.
            if (!_ticketStore.TryConsume(ticket, userId, serverUtc))
            {
                throw new InvalidOperationException(
                    "La autorización para cambiar la contraseña venció. Inicie sesión nuevamente.");
            }

            // Storing the new hash also clears the required-change flag and any lock state, and
            // records the change time as the last access.
            user.PasswordHash = PasswordHasher.HashPassword(password);
            user.RequiereCambioPassword = false;
            user.IntentosFallidos = 0;
            user.Bloqueado = false;
            user.BloqueadoHasta = null;
            user.UltimoAcceso = serverUtc;
            AddAudit(
                user.UsuarioId,
                "Cambio obligatorio de contraseña",
                user.UsuarioId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                null,
                "Contraseña actualizada; ticket de un solo uso consumido",
                serverUtc);

            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return MapUser(user);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one row matches. Whether the name match is
    /// case-sensitive depends on the column's database collation.
    /// </summary>
    private Task<Usuario?> LoadUserAsync(string userName, CancellationToken cancellationToken)
    {
        return _context.Usuarios
            .Include(user => user.UsuarioRoles)
            .ThenInclude(userRole => userRole.Rol)
            .ThenInclude(role => role!.RolPermisos)
            .ThenInclude(rolePermission => rolePermission.Permiso)
            .SingleOrDefaultAsync(user => user.UsuarioLogin == userName, cancellationToken);
    }

    /// <summary>
    /// Uses the same include chain as the name lookup, so MapUser sees the full role and permission
    /// graph.
    /// </summary>
    private Task<Usuario?> LoadUserByIdAsync(int userId, CancellationToken cancellationToken)
    {
        return _context.Usuarios
            .Include(user => user.UsuarioRoles)
            .ThenInclude(userRole => userRole.Rol)
            .ThenInclude(role => role!.RolPermisos)
            .ThenInclude(rolePermission => rolePermission.Permiso)
            .SingleOrDefaultAsync(user => user.UsuarioId == userId, cancellationToken);
    }

    /// <summary>
    /// Roles come only from active roles. Permissions come only from active permissions of active
    /// roles. Duplicates are removed ignoring case, so two roles granting "VER" and "ver" produce a
    /// single entry.
    /// </summary>
    private static AuthenticatedUserDto MapUser(Usuario user)
    {
        var roles = user.UsuarioRoles
            .Where(userRole => userRole.Rol?.Activo == true)
            .Select(userRole => userRole.Rol!.NombreRol)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var permissions = user.UsuarioRoles
            .Where(userRole => userRole.Rol?.Activo == true)
            .SelectMany(userRole => userRole.Rol!.RolPermisos)
            .Where(rolePermission => rolePermission.Permiso?.Activo == true)
            .Select(rolePermission => rolePermission.Permiso!.Codigo)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new AuthenticatedUserDto(
            user.UsuarioId,
            user.UsuarioLogin,
            user.NombreCompleto,
            user.EsCuentaMaestra,
            roles,
            permissions);
    }

    /// <summary>
    /// Only stages the audit row on the context. Nothing is written until the caller's
    /// SaveChangesAsync, so the audit commits or rolls back with the user changes.
    /// </summary>
    private void AddAudit(
        int? userId,
        string action,
        string recordId,
        string? oldValue,
        string? newValue,
        DateTime serverUtc)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = userId,
            Modulo = "Seguridad",
            Accion = action,
            TablaAfectada = "Usuarios",
            RegistroId = recordId,
            ValorAnterior = oldValue,
            ValorNuevo = newValue,
            // The machine name is only a display label, not authentication evidence.
            Equipo = Environment.MachineName,
            Fecha = serverUtc
        });
    }

    /// <summary>
    /// Reuses the context's connection. It opens the connection only if it was closed and closes
    /// only what it opened, leaving a connection that was already open as it found it.
    /// </summary>
    private async Task<DateTime> GetServerUtcAsync(CancellationToken cancellationToken)
    {
        var connection = _context.Database.GetDbConnection();
        var close = connection.State != System.Data.ConnectionState.Open;
        if (close)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT SYSUTCDATETIME();";
            var value = await command.ExecuteScalarAsync(cancellationToken);
            // Any non-DateTime result, such as DBNull, stops the operation before the transaction
            // begins.
            if (value is not DateTime serverValue)
            {
                throw new InvalidOperationException("SQL Server no devolvió la fecha UTC.");
            }

            // The query returns UTC time, so the value is tagged as UTC for later comparisons and
            // serialization.
            return AsUtc(serverValue);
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
    /// Uppercasing with the invariant culture gives "admin" and "ADMIN" the same fingerprint.
    /// Trimming was already done by the caller.
    /// </summary>
    private static string LoginFingerprint(string userName)
    {
        // Do not persist the login name that may have been mistyped as if it were a
        // password. The fingerprint is sufficient to detect enumeration patterns.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(userName.ToUpperInvariant()));
        // Keeps the first 16 hex characters, which are 8 bytes of the SHA-256 digest, so the
        // record id is always 22 characters long.
        return "LOGIN-" + Convert.ToHexString(bytes)[..16];
    }

    /// <summary>
    /// SpecifyKind only relabels the value. A Local or Unspecified value keeps its clock reading
    /// and is marked as UTC without any offset shift.
    /// </summary>
    private static DateTime AsUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc
            ? value
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
