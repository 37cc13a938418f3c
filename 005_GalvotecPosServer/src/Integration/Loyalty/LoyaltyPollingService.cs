using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Follows charges the loyalty cloud has not decided yet (the member approves in the app): every
/// few seconds each pending transaction is refreshed from the cloud, which completes, rejects or
/// times it out (<see cref="LoyaltyService.RefreshPendingAsync"/>).
/// </summary>
public sealed class LoyaltyPollingService(
    IServiceScopeFactory scopes, IOptionsMonitor<LoyaltyOptions> options, ILogger<LoyaltyPollingService> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
            if (!options.CurrentValue.Enabled) continue;
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                var pending = await db.LoyaltyTransactions.AsNoTracking()
                    .Where(t => t.Status == LoyaltyTransactionStatus.Pending && t.CloudTransactionId != null)
                    .Select(t => t.Id)
                    .ToListAsync(stoppingToken);
                if (pending.Count == 0) continue;
                var loyalty = scope.ServiceProvider.GetRequiredService<LoyaltyService>();
                foreach (var id in pending)
                    await loyalty.RefreshPendingAsync(id, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Pending loyalty transactions could not be refreshed");
            }
        }
    }
}
