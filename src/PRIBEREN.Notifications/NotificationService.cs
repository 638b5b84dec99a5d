/*
 * Reads and changes a user's notifications through the Entity Framework context and records each
 * change in the system audit table. Current time always comes from SQL Server rather than the
 * local clock. Write methods are serialized per instance by a one-slot semaphore. AddForUserAsync
 * also runs inside a serializable transaction so its duplicate check and insert stay consistent.
 * NotificationsChanged is raised only after a change is saved and the semaphore is released.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PRIBEREN.Notifications;

public sealed class NotificationService : IDisposable
{
    /// <summary>
    /// Cap on rows returned by the list queries, applied after their ordering.
    /// </summary>
    private const int MaximumVisibleItems = 500;

    private readonly PriberenDbContext _context;
    private readonly CurrentUserSession _session;
    /// <summary>
    /// Shared by all write methods of this instance; it does not coordinate separate instances or
    /// processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NotificationService(PriberenDbContext context, CurrentUserSession session)
    {
        _context = context;
        _session = session;
    }

    /// <summary>
    /// Not raised for no-op calls or when an existing duplicate is returned instead of a new row.
    /// </summary>
    public event EventHandler? NotificationsChanged;

    public void Dispose()
    {
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }

    public async Task<IReadOnlyList<NotificationItem>> GetAllAsync(
        bool includeArchived = false,
        CancellationToken cancellationToken = default)
    {
        int userId = RequireAuthenticatedUser();
        IQueryable<Notificacion> query = _context.Notificaciones
            .AsNoTracking()
            .Where(item => item.UsuarioId == userId);

        // Database time is read before the expiry filter is built, so visibility follows the
        // server clock.
        DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);

        // Passing includeArchived drops the expiry filter too, so expired rows are returned as
        // well.
        if (!includeArchived)
        {
            query = query.Where(item =>
                (!item.Archivada)
                && (!item.FechaExpiracionUtc.HasValue || item.FechaExpiracionUtc > nowUtc));
        }

        // Unread rows come first because false sorts before true, then newest first. The 500 cap
        // keeps the top of that order.
        var entities = await query
            .OrderBy(item => item.Leida)
            .ThenByDescending(item => item.FechaCreacion)
            .Take(MaximumVisibleItems)
            .ToListAsync(cancellationToken);

        return entities.Select(Map).ToArray();
    }

    public async Task<IReadOnlyList<NotificationItem>> GetUnreadAsync(
        CancellationToken cancellationToken = default)
    {
        int userId = RequireAuthenticatedUser();
        DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);
        // Same visibility filter as GetAllAsync, restricted to unread rows, newest first.
        var entities = await _context.Notificaciones
            .AsNoTracking()
            .Where(item => item.UsuarioId == userId
                && !item.Leida
                && !item.Archivada
                && (!item.FechaExpiracionUtc.HasValue || item.FechaExpiracionUtc > nowUtc))
            .OrderByDescending(item => item.FechaCreacion)
            .Take(MaximumVisibleItems)
            .ToListAsync(cancellationToken);

        return entities.Select(Map).ToArray();
    }

    public async Task<int> CountUnreadAsync(CancellationToken cancellationToken = default)
    {
        int userId = RequireAuthenticatedUser();
        DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);

        // The count runs on the server without the 500 cap, so it can exceed the number of items
        // GetUnreadAsync returns.
        return await _context.Notificaciones
            .AsNoTracking()
            .CountAsync(item => item.UsuarioId == userId
                && !item.Leida
                && !item.Archivada
                && (!item.FechaExpiracionUtc.HasValue || item.FechaExpiracionUtc > nowUtc),
                cancellationToken);
    }

    public Task<NotificationItem> AddAsync(
        string titulo,
        string mensaje,
        string modulo,
        string tipo = NotificationType.Info,
        string? dedupeKey = null,
        TimeSpan? dedupeWindow = null,
        DateTime? expiresAtUtc = null,
        CancellationToken cancellationToken = default)
    {
        // The session check runs before the task is created, so an unauthenticated caller gets the
        // exception directly from AddAsync.
        return AddForUserAsync(
            RequireAuthenticatedUser(),
            titulo,
            mensaje,
            modulo,
            tipo,
            dedupeKey,
            dedupeWindow,
            expiresAtUtc,
            cancellationToken);
    }

    public async Task<NotificationItem> AddForUserAsync(
        int userId,
        string titulo,
        string mensaje,
        string modulo,
        string tipo = NotificationType.Info,
        string? dedupeKey = null,
        TimeSpan? dedupeWindow = null,
        DateTime? expiresAtUtc = null,
        CancellationToken cancellationToken = default)
    {
        // All argument checks run before the gate is taken, so invalid input never waits on or
        // holds it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(userId);

        string normalizedTitle = NotificationRules.RequireText(titulo, nameof(titulo), NotificationRules.MaxTitleLength);
        string normalizedMessage = NotificationRules.RequireText(mensaje, nameof(mensaje), NotificationRules.MaxMessageLength);
        string normalizedModule = NotificationRules.RequireText(modulo, nameof(modulo), NotificationRules.MaxModuleLength);
        // Unknown type names fall back to Info instead of failing.
        string normalizedType = NotificationType.Normalize(tipo);
        string? normalizedDedupeKey = NotificationRules.NormalizeDedupeKey(dedupeKey);
        TimeSpan window = NormalizeDedupeWindow(dedupeWindow);

        bool changed = false;
        NotificationItem result;
        // WaitAsync sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a gate it did not acquire.
        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Serializable isolation protects the range read by the duplicate query from inserts
            // by other connections until commit, which the in-process semaphore cannot do.
            await using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);

            // One database timestamp serves the expiry check, the dedupe cutoff and the creation
            // stamp.
            DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);
            DateTime? normalizedExpiration = NormalizeUtc(expiresAtUtc);

            // An expiry equal to the current time is rejected too, since such a row would already
            // be invisible. Throwing leaves the uncommitted transaction to roll back on disposal.
            if (normalizedExpiration.HasValue && normalizedExpiration.Value <= nowUtc)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(expiresAtUtc),
                    "La fecha de expiración debe ser futura.");
            }

            // Only active users can receive notifications, and this check runs inside the
            // transaction.
            bool userExists = await _context.Usuarios
                .AsNoTracking()
                .AnyAsync(user => user.UsuarioId == userId && user.Activo, cancellationToken);

            if (!userExists)
            {
                throw new InvalidOperationException("El usuario destinatario no existe o está inactivo.");
            }

            if (normalizedDedupeKey is not null)
            {
                // Example: with the default 12-hour window and a database time of 20:00, only rows
                // created at or after 08:00 count as duplicates.
                DateTime cutoffUtc = nowUtc.Subtract(window);
                // Exact key equality works because stored keys went through the same upper-case
                // normalization. The newest matching row wins.
                Notificacion? existing = await _context.Notificaciones
                    .AsNoTracking()
                    .Where(item => item.UsuarioId == userId
                        && item.ClaveDedupe == normalizedDedupeKey
                        && !item.Archivada
                        && item.FechaCreacion >= cutoffUtc
                        && (!item.FechaExpiracionUtc.HasValue || item.FechaExpiracionUtc > nowUtc))
                    .OrderByDescending(item => item.FechaCreacion)
                    .FirstOrDefaultAsync(cancellationToken);

                if (existing is not null)
                {
                    // On a hit the read-only transaction is committed and the existing
                    // notification returned. No row, no audit entry and no event are produced, and
                    // the finally still releases the gate.
                    await transaction.CommitAsync(cancellationToken);
                    return Map(existing);
                }
            }

            var entity = new Notificacion
            {
                UsuarioId = userId,
                Titulo = normalizedTitle,
                Mensaje = normalizedMessage,
                Modulo = normalizedModule,
                Tipo = normalizedType,
                ClaveDedupe = normalizedDedupeKey,
                Leida = false,
                Archivada = false,
                FechaCreacion = nowUtc,
                FechaExpiracionUtc = normalizedExpiration
            };

            _context.Notificaciones.Add(entity);

            // The audit row is queued before SaveChangesAsync so both rows are written in one
            // save. AddAudit reads the entity id now, and while it is not positive RegistroId
            // stays null.
            AddAudit(
                nowUtc,
                "Crear notificación",
                entity,
                $"Destino={userId}; Tipo={normalizedType}; Módulo={normalizedModule}");

            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // Mapping after the save returns the entity's values as saved.
            result = Map(entity);
            changed = true;
        }
        finally
        {
            _gate.Release();
        }

        // The event is raised after the gate is released, so handlers can call back into the
        // service without blocking on it.
        if (changed)
        {
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }

        return result;
    }

    public async Task<bool> MarkAsReadAsync(
        long notificationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(notificationId);
        int userId = RequireAuthenticatedUser();

        bool changed = false;
        await _gate.WaitAsync(cancellationToken);

        try
        {
            // A tracked query, so the property changes below are saved. Archived notifications and
            // other users' notifications are treated as not found.
            Notificacion? entity = await _context.Notificaciones
                .SingleOrDefaultAsync(
                    item => item.NotificacionId == notificationId
                        && item.UsuarioId == userId
                        && !item.Archivada,
                    cancellationToken);

            // Returns false for missing, foreign, archived or already-read items. Expiry is not
            // checked, so an expired unread notification can still be marked.
            if (entity is null || entity.Leida)
            {
                return false;
            }

            DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);
            entity.Leida = true;
            entity.FechaLecturaUtc = nowUtc;

            AddAudit(nowUtc, "Marcar notificación como leída", entity, null);
            await _context.SaveChangesAsync(cancellationToken);
            changed = true;
        }
        finally
        {
            _gate.Release();
        }

        if (changed)
        {
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }

    public async Task<int> MarkAllAsReadAsync(CancellationToken cancellationToken = default)
    {
        int userId = RequireAuthenticatedUser();
        int affected = 0;

        await _gate.WaitAsync(cancellationToken);

        try
        {
            DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);
            // Loads every matching row into the change tracker, without the 500 cap, and updates
            // them in memory.
            List<Notificacion> entities = await _context.Notificaciones
                .Where(item => item.UsuarioId == userId
                    && !item.Leida
                    && !item.Archivada
                    && (!item.FechaExpiracionUtc.HasValue || item.FechaExpiracionUtc > nowUtc))
                .ToListAsync(cancellationToken);

            if (entities.Count == 0)
            {
                return 0;
            }

            foreach (Notificacion entity in entities)
            {
                entity.Leida = true;
                entity.FechaLecturaUtc = nowUtc;
            }

            affected = entities.Count;
            // One audit row summarizes the batch, with no entity id and the count in ValorNuevo,
            // e.g. Cantidad=3.
            AddAudit(
                nowUtc,
                "Marcar todas las notificaciones como leídas",
                null,
                $"Cantidad={affected}");

            await _context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        if (affected > 0)
        {
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }

        return affected;
    }

    public async Task<bool> ArchiveAsync(
        long notificationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(notificationId);
        int userId = RequireAuthenticatedUser();

        bool changed = false;
        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Read state and expiry do not matter here: any own notification that is not yet
            // archived can be archived.
            Notificacion? entity = await _context.Notificaciones
                .SingleOrDefaultAsync(
                    item => item.NotificacionId == notificationId
                        && item.UsuarioId == userId
                        && !item.Archivada,
                    cancellationToken);

            if (entity is null)
            {
                return false;
            }

            DateTime nowUtc = await GetDatabaseUtcAsync(cancellationToken);
            entity.Archivada = true;
            entity.FechaArchivadaUtc = nowUtc;

            AddAudit(nowUtc, "Archivar notificación", entity, null);
            await _context.SaveChangesAsync(cancellationToken);
            changed = true;
        }
        finally
        {
            _gate.Release();
        }

        if (changed)
        {
            NotificationsChanged?.Invoke(this, EventArgs.Empty);
        }

        return changed;
    }

    private int RequireAuthenticatedUser()
    {
        // Rejects unauthenticated sessions and sessions carrying a non-positive id such as 0.
        if (!_session.IsAuthenticated || _session.UsuarioId <= 0)
        {
            throw new UnauthorizedAccessException(
                "No existe una sesión autenticada para consultar notificaciones.");
        }

        return _session.UsuarioId;
    }

    private async Task<DateTime> GetDatabaseUtcAsync(CancellationToken cancellationToken)
    {
        // La lectura en la propia instancia de SQL Server evita diferencias entre
        // el reloj del cliente y la hora oficial de la base de datos transaccional.
        DateTime sqlValue = await _context.Database
            .SqlQueryRaw<DateTime>("SELECT SYSUTCDATETIME() AS [Value]")
            .SingleAsync(cancellationToken);

        // The value is tagged UTC so comparisons and mapping treat it as UTC rather than
        // Unspecified.
        return DateTime.SpecifyKind(sqlValue, DateTimeKind.Utc);
    }

    private void AddAudit(
        DateTime nowUtc,
        string action,
        Notificacion? entity,
        string? value)
    {
        // The audit row is only added to the context and is written by the caller's next
        // SaveChangesAsync. The acting user comes from the session, so in AddForUserAsync it may
        // differ from the recipient.
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.IsAuthenticated ? _session.UsuarioId : null,
            Modulo = "Notificaciones",
            Accion = action,
            TablaAfectada = "Notificaciones",
            RegistroId = entity?.NotificacionId > 0
                ? entity.NotificacionId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            ValorNuevo = value,
            Equipo = Environment.MachineName,
            Fecha = nowUtc
        });
    }

    private static TimeSpan NormalizeDedupeWindow(TimeSpan? value)
    {
        // Null means 12 hours. A zero window is allowed and matches only rows created at the
        // current instant or later.
        TimeSpan window = value ?? TimeSpan.FromHours(12);

        if (window < TimeSpan.Zero || window > TimeSpan.FromDays(30))
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "La ventana debe estar entre 0 y 30 días.");
        }

        return window;
    }

    private static DateTime? NormalizeUtc(DateTime? value)
    {
        if (!value.HasValue)
        {
            return null;
        }

        // Unspecified values are relabeled as UTC, not shifted; e.g. 10:00 Unspecified stays 10:00
        // UTC, while Local values are converted.
        DateTime normalized = value.Value.Kind switch
        {
            DateTimeKind.Utc => value.Value,
            DateTimeKind.Local => value.Value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
        };

        return normalized;
    }

    private static NotificationItem Map(Notificacion entity)
    {
        // Only the creation time is re-tagged as UTC. Read and expiry times are copied with
        // whatever kind the entity holds.
        return new NotificationItem
        {
            NotificationId = entity.NotificacionId,
            Titulo = entity.Titulo,
            Mensaje = entity.Mensaje,
            Modulo = entity.Modulo,
            Tipo = entity.Tipo,
            Leida = entity.Leida,
            Archivada = entity.Archivada,
            FechaUtc = DateTime.SpecifyKind(entity.FechaCreacion, DateTimeKind.Utc),
            FechaLecturaUtc = entity.FechaLecturaUtc,
            FechaExpiracionUtc = entity.FechaExpiracionUtc
        };
    }
}
