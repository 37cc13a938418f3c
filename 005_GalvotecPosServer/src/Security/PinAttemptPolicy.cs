/*
 * Tracks failed PIN attempts and turns them into remaining-attempt and lockout figures.
 * PinAttemptMath.Combine merges a device scope with an optional user scope, while
 * PhantomPinAttempts keeps a per-user counter in IMemoryCache that applies delays and locks after
 * five failures. PinAttemptException carries these figures with the PinIncorrect code.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Microsoft.Extensions.Caching.Memory;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// PIN doğrulaması başarısız olduğunda kalan deneme ve kilit bilgisini taşır.
/// </summary>
public sealed class PinAttemptException : DomainException
{
    public PinAttemptException(int remainingAttempts, DateTimeOffset? lockedUntil)
        : base(ErrorCodes.PinIncorrect)
    {
        RemainingAttempts = remainingAttempts;
        LockedUntil = lockedUntil;
    }

    public int RemainingAttempts { get; }
    public DateTimeOffset? LockedUntil { get; }
}

public static class PinAttemptMath
{
    /// <summary>
    /// A scope locked past now forces remaining to 0 and the later active lock time wins; otherwise
    /// remaining is the smallest max minus attempts, floored at 0. Example: user 3 of 5 and device
    /// 9 of 10 give 1 remaining, no lock.
    /// </summary>
    public static (int remaining, DateTimeOffset? lockedUntil) Combine(
        DateTimeOffset now, (int attempts, DateTimeOffset? lockedUntil, int max)? user,
        (int attempts, DateTimeOffset? lockedUntil, int max) device)
    {
        int remaining = int.MaxValue;
        DateTimeOffset? earliestLock = null;
        var scopes = user is null ? new[] { device } : [user.Value, device];
        foreach (var scope in scopes)
        {
            if (scope.lockedUntil is { } lockedUntil && lockedUntil > now)
            {
                remaining = 0;
                earliestLock = earliestLock is null || earliestLock < lockedUntil ? lockedUntil : earliestLock;
            }
            else
            {
                remaining = Math.Min(remaining, Math.Max(0, scope.max - scope.attempts));
            }
        }
        return (remaining == int.MaxValue ? 0 : remaining, earliestLock);
    }
}

/// <summary>
/// Kullanıcı başına başarısız PIN denemelerini bellekte, süre aşımlı olarak sayar.
/// </summary>
public sealed class PhantomPinAttempts
{
    private readonly IMemoryCache cache;
    public PhantomPinAttempts(IMemoryCache cache) => this.cache = cache;

    private static string GlobalKey(Guid userId) => "pin-global:" + userId.ToString("D");

    public void EnsureCanAttempt(Guid userId, DateTimeOffset now)
    {
        // No cached state means no recent failures, so nothing is checked; the lock guards state
        // shared by concurrent requests.
        if (cache.TryGetValue(GlobalKey(userId), out PinState? state) && state is not null)
        {
            lock (state)
            {
                AttemptThrottle.EnsureCanAttempt(state.LockedUntil, state.DelayUntil, now);
            }
        }
    }

    public (int attempts, DateTimeOffset? lockedUntil) RegisterFailure(Guid userId, DateTimeOffset now)
    {
        // Expiration outlasts the lockout by a minute so the lock time stays cached while it
        // applies; a size-limited cache needs Size on every entry.
        var state = cache.GetOrCreate(GlobalKey(userId), e =>
        {
            e.SlidingExpiration = User.LockoutDuration + TimeSpan.FromMinutes(1);
            e.Size = 1;
            return new PinState();
        })!;
        lock (state)
        {
            state.Attempts++;
            // The fifth failure locks for User.LockoutDuration and resets the counter, returning
            // (0, now plus lockout); earlier failures get an AttemptThrottle delay, or none if not
            // positive.
            if (state.Attempts >= 5)
            {
                state.LockedUntil = now.Add(User.LockoutDuration);
                state.DelayUntil = null;
                state.Attempts = 0;
            }
            else
            {
                var delay = AttemptThrottle.DelayAfter(state.Attempts);
                state.DelayUntil = delay > TimeSpan.Zero ? now.Add(delay) : null;
            }
            return (state.Attempts, state.LockedUntil);
        }
    }

    private sealed class PinState
    {
        public int Attempts;
        public DateTimeOffset? DelayUntil;
        public DateTimeOffset? LockedUntil;
    }
}
