/*
 * Computes a growing wait after failed attempts and blocks a new attempt while a lockout or wait
 * is still running. Callers store the computed delay as a timestamp and pass both timestamps back
 * to EnsureCanAttempt.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Security;

public static class AttemptThrottle
{
    public const int FreeAttempts = 2;

    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    public static TimeSpan DelayAfter(int failedAttempts)
    {
        // Failures 1 and 2 wait nothing, 3 waits 2s and 4 waits 4s. Failure 7 would wait 32s and
        // is capped at 30.
        return failedAttempts <= FreeAttempts
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(Math.Min(Math.Pow(2, Math.Min(failedAttempts - FreeAttempts, 10)), MaxDelay.TotalSeconds));
    }

    public static void EnsureCanAttempt(DateTimeOffset? lockedUntil, DateTimeOffset? nextAttemptAt, DateTimeOffset now)
    {
        if (lockedUntil is not null && lockedUntil > now)
            throw new DomainException("user_locked", lockedUntil.Value.ToLocalTime());

        if (nextAttemptAt is not null && nextAttemptAt > now)
            throw new DomainException("too_many_attempts", (int)Math.Ceiling((nextAttemptAt.Value - now).TotalSeconds));
    }
}
