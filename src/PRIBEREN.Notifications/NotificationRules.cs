/*
 * Validation and visibility helpers for notifications. Text fields are trimmed and checked against
 * length limits, and dedupe keys are normalized. Two predicates decide whether a notification is
 * still visible and whether an existing one counts as a duplicate of a new request.
 */
using System;

namespace PRIBEREN.Notifications;

public static class NotificationRules
{
    public const int MaxTitleLength = 160;
    public const int MaxMessageLength = 1000;
    public const int MaxModuleLength = 100;
    public const int MaxDedupeKeyLength = 180;

    /// <summary>
    /// Null is treated as empty before trimming. Blank text throws, and so does text over the
    /// limit, e.g. a 161-character title against MaxTitleLength. Otherwise the trimmed text is
    /// returned.
    /// </summary>
    public static string RequireText(string value, string parameterName, int maximumLength)
    {
        string normalized = value?.Trim() ?? string.Empty;

        if (normalized.Length == 0)
        {
            throw new ArgumentException("El valor es obligatorio.", parameterName);
        }

        if (normalized.Length > maximumLength)
        {
            throw new ArgumentException(
                $"El valor no puede superar {maximumLength} caracteres.",
                parameterName);
        }

        return normalized;
    }

    public static string? NormalizeDedupeKey(string? value)
    {
        string normalized = value?.Trim() ?? string.Empty;

        if (normalized.Length == 0)
        {
            // A blank key means no deduplication, and the service skips its duplicate lookup when
            // it gets null.
            return null;
        }

        if (normalized.Length > MaxDedupeKeyLength)
        {
            throw new ArgumentException(
                $"La clave de deduplicación no puede superar {MaxDedupeKeyLength} caracteres.",
                nameof(value));
        }

        // Keys are upper-cased before storage, so the service's exact-equality lookup treats '
        // pago-1 ' and 'PAGO-1' as the same key.
        return normalized.ToUpperInvariant();
    }

    public static bool IsVisible(
        bool archived,
        DateTime? expiresAtUtc,
        DateTime nowUtc)
    {
        // Expiry is exclusive: a notification whose expiry equals nowUtc is already hidden.
        return !archived && (!expiresAtUtc.HasValue || expiresAtUtc.Value > nowUtc);
    }

    public static bool IsDuplicateCandidate(
        string? existingKey,
        DateTime existingCreatedAtUtc,
        bool existingArchived,
        DateTime? existingExpiresAtUtc,
        string requestedKey,
        DateTime cutoffUtc,
        DateTime nowUtc)
    {
        // These are the same conditions as the duplicate query in
        // NotificationService.AddForUserAsync, but the key match here ignores case. A null
        // existing key never equals a requested key.
        return !existingArchived
            && existingCreatedAtUtc >= cutoffUtc
            && (!existingExpiresAtUtc.HasValue || existingExpiresAtUtc.Value > nowUtc)
            && string.Equals(existingKey, requestedKey, StringComparison.OrdinalIgnoreCase);
    }
}
