/*
 * Hosted-service lifecycle. StartAsync launches the sweep loop. StopAsync blocks new jobs and
 * stops the sweeper, then waits a grace period for running jobs. It next requests cancellation,
 * waits five more seconds and closes whatever is still running as orphans.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Data.Fiscal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Fiscal;

// Uygulama açılışı (süpürücü) + kapanırken boşaltma
// (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The loop runs on the thread pool with no token, so StartAsync returns at once; the
        // shutdown source stops it.
        sweeper = Task.Run(SweepLoopAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uygulama kapanışı: yeni iş alınmaz, süpürücü durur; koşan işler süre içinde beklenir,
    /// bitmeyenler iptal edilir, yine bitmeyenler yetim olarak kapatılır.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The flag is set before cancelling so that StartAsync rejects new jobs with
        // FiscalShuttingDown from this point on.
        stopping = true;
        shutdown.Cancel();

        // Only jobs running at this moment are waited for.
        var active = running.Values.ToList();
        if (active.Count > 0)
        {
            logger.LogWarning("Uygulama kapanıyor: {Count} devam eden slip işi bekleniyor ({Grace} sn süre içinde kapanmazsa iptal edilir)",
                active.Count, Options.ShutdownGraceSeconds);

            // The same combined task is used for both waits below.
            var all = Task.WhenAll(active.Select(j => j.Completion));
            if (!await WaitAllAsync(all, TimeSpan.FromSeconds(Math.Max(0, Options.ShutdownGraceSeconds))))
            {
                foreach (var job in active.Where(j => !j.Completion.IsCompleted))
                {
                    logger.LogError("Slip işi {OrderNo} #{JobId} boşaltma süresinde bitmedi: iptal isteniyor",
                        job.OrderNo, job.Id);
                    // job.Cancel is linked into the job's token, so ExecuteAsync is cancelled and
                    // FailAsync records the shutdown reason.
                    job.Cancel.Cancel();
                }

                if (!await WaitAllAsync(all, TimeSpan.FromSeconds(5)))
                {
                    foreach (var job in active.Where(j => !j.Completion.IsCompleted))
                    {
                        // Rows still running are closed from the database; each failure is logged
                        // separately so the remaining jobs are still handled.
                        try { await CompleteOrphanAsync(job.Id, "Uygulama kapanıyor"); }
                        catch (Exception ex) { logger.LogCritical(ex, "Slip işi {JobId}: kapanışta durum işaretlenemedi", job.Id); }
                    }
                }
            }
        }

        if (sweeper != null)
        {
            // The sweeper gets at most 5 s, and any exception or timeout from it is ignored.
            try { await sweeper.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns true when the task finishes within the wait and false on timeout; any other
    /// exception from the task propagates to the caller.
    /// </summary>
    private static async Task<bool> WaitAllAsync(Task task, TimeSpan wait)
    {
        try
        {
            await task.WaitAsync(wait);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }
}
