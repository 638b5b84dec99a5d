/*
 * Issues single-use random tokens that tie a password change to one user for five minutes, kept in
 * memory in a concurrent dictionary. Issue first drops expired entries, then stores the new token.
 * TryConsume removes the token whether or not the check succeeds.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PRIBEREN.Security;

public sealed class PasswordChangeTicketStore
{
    private readonly ConcurrentDictionary<string, TicketEntry> _tickets = new(StringComparer.Ordinal);
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(5);

    public string Issue(int userId, DateTime serverUtc)
    {
        Cleanup(serverUtc);
        // 32 random bytes give a 64-character uppercase hex token; ordinal keys make lookup
        // case-sensitive.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tickets[token] = new TicketEntry(userId, AsUtc(serverUtc).Add(TicketLifetime));
        return token;
    }

    public bool TryConsume(string token, int userId, DateTime serverUtc)
    {
        // Removing before checking means a token is spent on its first use, even if the user id or
        // expiry check fails.
        if (string.IsNullOrWhiteSpace(token) || !_tickets.TryRemove(token, out var entry))
            return false;

        // The token stays valid up to and including its expiry instant.
        return entry.UserId == userId && entry.ExpiresAtUtc >= AsUtc(serverUtc);
    }

    private void Cleanup(DateTime serverUtc)
    {
        var now = AsUtc(serverUtc);
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var (token, entry) in _tickets)
        {
            if (entry.ExpiresAtUtc < now)
                _tickets.TryRemove(token, out _);
        }
    }

    private static DateTime AsUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    private sealed record TicketEntry(int UserId, DateTime ExpiresAtUtc);
}
