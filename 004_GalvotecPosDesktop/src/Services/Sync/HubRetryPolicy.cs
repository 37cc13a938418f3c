/*
 * Sets how long the SignalR client waits before each reconnect attempt, and it never stops
 * retrying.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Galvotec.Pos.Desktop.Services.Sync;

internal sealed class HubRetryPolicy : IRetryPolicy
{
    private static readonly TimeSpan[] Steps =
    {
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Attempts 0 to 3 wait 0, 2, 5 and 10 seconds, and every later attempt waits 15.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
        => retryContext.PreviousRetryCount < Steps.Length
            ? Steps[retryContext.PreviousRetryCount]
            : TimeSpan.FromSeconds(15);
}
