/*
 * Runs a background loop that removes expired idempotency keys outside the request path. It waits
 * two minutes after start, then purges once per hour until the host stops. Each pass uses the
 * current UTC time from the TimeProvider as the cutoff. A failed pass is logged and the loop
 * carries on.
 */
using Microsoft.Extensions.Hosting;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Wygasłe klucze idempotentności sprzątane okresowo w tle, poza ścieżką żądań.
/// </summary>
public sealed class IdempotencyCleanupService(
    IIdempotencyStore store,
    TimeProvider time,
    ILogger<IdempotencyCleanupService> logger) : BackgroundService
{
    /// <summary>Co tyle czekamy między sprzątaniami.</summary>
    private static readonly TimeSpan Period = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); // start po inicjalizacji
        }
        catch (OperationCanceledException)
        {
            // Stopping during the startup delay exits without running a single purge.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var removed = await store.PurgeExpiredAsync(time.GetUtcNow(), stoppingToken);
                // The count is logged only when at least one key was removed, so idle passes stay
                // silent.
                if (removed > 0)
                {
                    logger.LogInformation("Usunięto wygasłe klucze idempotentności: {Count}.", removed);
                }
            }
            catch (Exception exc) when (exc is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Any failure other than cancellation on shutdown is only logged, and the loop
                // goes on to the next wait. An OperationCanceledException raised while the stop
                // token is set is not caught here and ends the method.
                logger.LogWarning(exc, "Nie udało się sprzątnąć wygasłych kluczy idempotentności.");
            }

            try
            {
                await Task.Delay(Period, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
