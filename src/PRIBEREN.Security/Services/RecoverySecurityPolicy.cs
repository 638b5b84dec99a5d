/*
 * Lockout rules for recovery attempts: five failures lock for 30 minutes. Unlike sign-in, the lock
 * depends only on its end time, with no separate blocked flag.
 */
namespace PRIBEREN.Security;

public sealed record RecoveryFailureState(int FailedAttempts, DateTime? LockedUntilUtc);

public static class RecoverySecurityPolicy
{
    public const int MaximumFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(30);

    /// <summary>
    /// A null end time means not locked.
    /// </summary>
    public static bool IsCurrentlyLocked(DateTime? lockedUntilUtc, DateTime serverUtc)
        => lockedUntilUtc.HasValue && AsUtc(lockedUntilUtc.Value) > AsUtc(serverUtc);

    public static RecoveryFailureState RegisterFailure(int currentFailedAttempts, DateTime serverUtc)
    {
        // Every failure from the fifth on resets the lock to now plus 30 minutes; a stored 4
        // becomes 5 and locks.
        var failedAttempts = Math.Max(0, currentFailedAttempts) + 1;
        return new RecoveryFailureState(
            failedAttempts,
            failedAttempts >= MaximumFailedAttempts ? AsUtc(serverUtc).Add(LockoutDuration) : null);
    }

    public static int RemainingLockMinutes(DateTime? lockedUntilUtc, DateTime serverUtc)
    {
        if (!lockedUntilUtc.HasValue)
            return 0;

        // Partial minutes round up, so 29.2 minutes left reports 30.
        return Math.Max(0, (int)Math.Ceiling((AsUtc(lockedUntilUtc.Value) - AsUtc(serverUtc)).TotalMinutes));
    }

    private static DateTime AsUtc(DateTime value)
        => value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
