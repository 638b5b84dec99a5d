/*
 * Stateless sign-in lockout rules: callers pass the stored failure count, lock fields and server
 * UTC time, then persist the result. Five failures lock the account for 15 minutes.
 */
namespace PRIBEREN.Security;

public sealed record LoginFailureState(int FailedAttempts, bool IsLocked, DateTime? LockedUntilUtc);

public static class LoginSecurityPolicy
{
    public const int MaximumFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// A blocked flag with no end time means locked indefinitely; otherwise the lock holds only
    /// while its end is later than now.
    /// </summary>
    public static bool IsCurrentlyLocked(bool isBlocked, DateTime? blockedUntilUtc, DateTime serverUtc)
        => isBlocked && (!blockedUntilUtc.HasValue || AsUtc(blockedUntilUtc.Value) > AsUtc(serverUtc));

    public static LoginFailureState RegisterFailure(int currentFailedAttempts, DateTime serverUtc)
    {
        // A negative stored count counts as zero, so 4 becomes 5 and locks, while -3 becomes 1.
        var failedAttempts = Math.Max(0, currentFailedAttempts) + 1;
        var shouldLock = failedAttempts >= MaximumFailedAttempts;
        return new LoginFailureState(
            failedAttempts,
            shouldLock,
            shouldLock ? AsUtc(serverUtc).Add(LockoutDuration) : null);
    }

    public static int RemainingLockMinutes(DateTime? blockedUntilUtc, DateTime serverUtc)
    {
        if (!blockedUntilUtc.HasValue)
            return 0;

        var remaining = AsUtc(blockedUntilUtc.Value) - AsUtc(serverUtc);
        // Partial minutes round up: 90 seconds left gives 2, and an expired lock gives 0.
        return Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes));
    }

    /// <summary>
    /// Relabels a non-UTC kind as UTC without shifting the clock value, so the inputs must already
    /// hold UTC times.
    /// </summary>
    private static DateTime AsUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
