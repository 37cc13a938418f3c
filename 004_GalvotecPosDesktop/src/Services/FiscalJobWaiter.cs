using System.Net.Http;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// How a till waits for someone else's fiscal job, shared by waiter and cashier.
/// One subscription to <c>FiscalProgress</c> for the pushes, plus a slow status
/// poll that resyncs the job when a push is missed.
/// </summary>
public static class FiscalJobWaiter
{
    /// <summary>
    /// Cheap resync read. A held send is 30–90 s, so 2 s fires 15–45 requests
    /// per waiter per job – negligible – while putting the till back on the air
    /// seconds after the drawer recovers instead of after a 15 s probe's
    /// expected drawer-open cycles. GetOrderFiscalStatus reads the durable
    /// <c>fiscal_operations</c> row; the old 1 s value had ≈2× headroom against
    /// the store's 40/client/min limiter, which alone could 429 a resync back on
    /// stacked tabs.
    /// </summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Beyond the job's own deadline: the WS may still be delivering completion as
    /// the poll finds the row done.
    /// </summary>
    public static int GraceSeconds { get; set; } = 60;

    /// <summary>
    /// Null counts as not done; any status other than Running is terminal.
    /// </summary>
    public static bool IsDone(FiscalJobDto? job) =>
        job != null && job.Status != FiscalJobStatus.Running;

    /// <summary>
    /// Blocks until the job leaves <c>Running</c> (returns the terminal dto) or
    /// <paramref name="ct"/> / the deadline fires (returns the last known job).
    /// Subscribes once for the whole wait; <paramref name="progress"/> receives
    /// every push on it (phase flips, the 5 s elapsed tick) and every poll that
    /// still names the same job.
    /// </summary>
    public static async Task<FiscalJobDto> WaitAsync(
        IPosApi api,
        IRealtimeService realtime,
        Guid orderId,
        FiscalJobDto initial,
        Action<FiscalJobDto>? progress,
        CancellationToken ct)
    {
        // Already-finished jobs return at once without subscribing or polling.
        if (IsDone(initial))
        {
            return initial;
        }

        FiscalJobDto last = initial;
        // Continuations run asynchronously so completing from the realtime event thread does not
        // run the waiter's continuation inline on that thread.
        var done = new TaskCompletionSource<FiscalJobDto>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? _, FiscalProgressEvent e)
        {
            // Pushes for other jobs on the same connection are ignored.
            if (e.JobId != initial.JobId)
            {
                return;
            }

            // Copies the push onto the last known dto so fields the event lacks keep their
            // previous values.
            FiscalJobDto updated = last with
            {
                Status = e.Status,
                Phase = e.Phase,
                ElapsedSeconds = e.ElapsedSeconds,
                ExpectedMaxSeconds = e.ExpectedMaxSeconds,
                CardPaymentCount = e.CardPaymentCount,
                ErrorCode = e.ErrorCode,
                ErrorMessage = e.ErrorMessage,
                ReceiptNo = e.ReceiptNo,
                CompletedAt = e.Status == FiscalJobStatus.Running ? null : e.At
            };
            last = updated;
            progress?.Invoke(updated);
            if (updated.Status != FiscalJobStatus.Running)
            {
                done.TrySetResult(updated);
            }
        }

        // Subscribed before the first poll so a push arriving between polls is not missed; always
        // removed in finally.
        realtime.FiscalProgress += Handler;
        try
        {
            // The server's registry is authoritative on the job's deadline: enough
            // to cover that plus the grace window wherever the sweep reads.
            DateTimeOffset deadline = DateTimeOffset.UtcNow
                .AddSeconds(Math.Max(30, initial.ExpectedMaxSeconds - initial.ElapsedSeconds) + GraceSeconds);
            while (!done.Task.IsCompleted)
            {
                // Wakes on a push or after PollInterval; cancellation makes Task.Delay finish as
                // cancelled, which the check below turns into an exception.
                await Task.WhenAny(done.Task, Task.Delay(PollInterval, ct)).ConfigureAwait(true);
                if (done.Task.IsCompleted)
                {
                    break;
                }

                ct.ThrowIfCancellationRequested();
                try
                {
                    // Always GET /fiscal-status, never stored job_ids: the cashier
                    // retries into shared tabs, so the id the initial 409 named goes
                    // stale; relinking is exactly one GET by design.
                    OrderFiscalStatusDto status = await api
                        .GetOrderFiscalStatusAsync(orderId, ct)
                        .ConfigureAwait(true);
                    if (status.Job is { } polled && polled.JobId == initial.JobId)
                    {
                        last = polled;
                        progress?.Invoke(polled);
                        if (IsDone(polled))
                        {
                            return polled;
                        }
                    }
                    else if (!status.InProgress
                             && status.Job is { } completed
                             && IsDone(completed))
                    {
                        // The order moved on to a different job while this till slept
                        // through ours: accept the newest terminal result only when
                        // nothing is in progress any more.
                        return completed;
                    }
                }
                catch (ApiException)
                {
                    // Refused resync: the WS may still deliver, keep waiting.
                }
                catch (HttpRequestException)
                {
                    // Blip: the WS may still deliver, keep waiting.
                }
                catch (TimeoutException)
                {
                    // Same blip via the 10 s client: timing out one resync must
                    // not turn a job still 45 s from its deadline into a done
                    // CrashedOut handed back to the caller.
                }

                // Deadline is only checked after a poll, so the wait may overrun it by up to one
                // interval plus one request.
                if (DateTimeOffset.UtcNow > deadline)
                {
                    return last;
                }
            }

            // Reached only when the push completed the job.
            return await done.Task.ConfigureAwait(true);
        }
        finally
        {
            realtime.FiscalProgress -= Handler;
        }
    }
}
