/*
 * Background sweeping. StartAsync launches a loop that the shutdown token stops. Each pass closes
 * Running job rows whose heartbeat is stale and that this process is not running, and deletes
 * finished rows older than the retention period.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Fiscal;

// Yetim iş süpürücüsü + eski kayıt temizliği
// (bkz. FiscalJobRunner.cs).
public sealed partial class FiscalJobRunner
{
    /// <summary>Kapanışa dek belli aralıklarla süpürür.</summary>
    private async Task SweepLoopAsync()
    {
        // The interval is half the orphan threshold but at least 5 s: OrphanAfterSeconds 60 gives
        // 30 s, and 6 gives 5 s.
        var interval = TimeSpan.FromSeconds(Math.Max(5, Options.OrphanAfterSeconds / 2));
        while (!shutdown.IsCancellationRequested)
        {
            // Cancellation ends the loop; any other failure is logged and the loop sweeps again
            // after the delay.
            try { await SweepAsync(shutdown.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { logger.LogWarning(ex, "Yetim iş süpürmesi başarısız"); }

            try { await Task.Delay(interval, time, shutdown.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Heartbeat'i eskimiş koşan işleri (bu süreçte koşmuyorlarsa) kapatır ve saklama süresini
    /// aşmış bitmiş kayıtları siler.
    /// </summary>
    internal async Task SweepAsync(CancellationToken ct)
    {
        List<Guid> stale;
        using (var scope = scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            // Stale means no heartbeat for at least OrphanAfterSeconds, with a floor of 5 s.
            var limit = Now.AddSeconds(-Math.Max(5, Options.OrphanAfterSeconds));
            stale = await db.FiscalJobs.AsNoTracking()
                .Where(j => j.Status == (int)FiscalJobStatus.Running && j.HeartbeatAt < limit)
                .Select(j => j.Id).ToListAsync(ct);
            // The retention period is at least one day, and rows still Running are never deleted.
            var purgeBefore = Now.AddDays(-Math.Max(1, Options.JobRetentionDays));
            await db.FiscalJobs
                .Where(j => j.Status != (int)FiscalJobStatus.Running && j.CompletedAt < purgeBefore)
                .ExecuteDeleteAsync(ct);
        }

        // Jobs in this process's running map are skipped because their owner is alive. Each
        // orphan's failure is logged on its own, so one bad row does not stop the rest.
        foreach (var id in stale.Where(Released))
        {
            try { await CompleteOrphanAsync(id, "Süreç yanıt vermedi; iş kaydı sahipsiz kaldı (yetim onarımı)"); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Yetim slip işi #{JobId} kapatılamadı", id);
            }
        }
    }

    /// <summary>İş bu süreçte koşmuyor mu?</summary>
    private bool Released(Guid jobId) => !running.ContainsKey(jobId);
}
