using Galvotec.Pos.Delivery.Reliability;
using Microsoft.AspNetCore.SignalR.Client;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary>
/// Relay yeniden bağlanma ve outbox boşaltma beklemesi: <see cref="RetryPolicy"/> ile aynı üstel
/// artış ve sapma; SignalR'ın otomatik yeniden bağlanması hiç vazgeçmez.
/// </summary>
public sealed class ExponentialBackoffRetryPolicy : IRetryPolicy
{
    private readonly RetryPolicy _policy;

    public ExponentialBackoffRetryPolicy(TimeSpan initialDelay, TimeSpan maxDelay)
        => _policy = new RetryPolicy { BaseDelay = initialDelay, MaxDelay = maxDelay };

    /// <summary>Attempt 0 is the first retry and waits about the initial delay.</summary>
    public TimeSpan Delay(long attempt) => _policy.GetDelay((int)Math.Clamp(attempt + 1, 1, 64));

    public TimeSpan? NextRetryDelay(RetryContext retryContext) => Delay(retryContext.PreviousRetryCount);
}
