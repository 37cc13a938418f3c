using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Server.Health;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Transient-fault retry for light reads. Bounded backoff (100/300/900 ms) with a cancellation
/// check between attempts; only reads outside any transaction may retry.
/// </summary>
public static class ReadRetry
{
    /// <summary>
    /// Three entries allow four attempts: the first plus one after each delay.
    /// </summary>
    private static readonly IReadOnlyList<TimeSpan> s_delays =
    [
        TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(900),
    ];

    public static IReadOnlyList<TimeSpan> Delays => s_delays;

    public static async Task<T> RunAsync<T>(DbContext db,
        Func<CancellationToken, Task<T>> read, CancellationToken ct,
        IReadOnlyList<TimeSpan>? delays = null)
    {
        delays ??= s_delays;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Each attempt calls read again, so the delegate must be safe to run more than
                // once.
                return await read(ct);
            }
            catch (Exception ex) when (attempt < delays.Count
                && !ct.IsCancellationRequested && IsRetryable(db) && SqlErrors.IsTransient(ex))
            {
                // Cancellation during the wait throws from Task.Delay rather than starting another
                // attempt.
                await Task.Delay(delays[attempt], ct);
            }
        }
    }

    // a read already inside an enlisted/db transaction must not be retried wholesale
    private static bool IsRetryable(DbContext db) =>
        db.Database.CurrentTransaction == null && System.Transactions.Transaction.Current == null;
}
