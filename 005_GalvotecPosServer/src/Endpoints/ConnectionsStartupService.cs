/*
 * Loads the delivery and loyalty connection settings from the database into their singleton stores
 * once at startup. It retries until a load succeeds, 120 attempts pass or shutdown is requested.
 * After each load, the default-named entry in the matching options cache is removed, so the next
 * options read rebuilds it from the filled store.
 */
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Connections;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Migration'lar (hosted service'ler) bittikten sonra AppSettings'teki<br/>
/// teslimat ve sadakat bağlantı ayarlarını store'a yükler; böylece IOptions ilk erişimde<br/>
/// tahmin yürtmek zorunda kalmaz.</summary>
public sealed class ConnectionsStartupService(
    IServiceScopeFactory scopes,
    DeliveryConnectionStore store,
    IOptionsMonitorCache<DeliveryOptions> cache,
    LoyaltyConnectionStore loyaltyStore,
    IOptionsMonitorCache<LoyaltyOptions> loyaltyCache,
    ILogger<ConnectionsStartupService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var attempt = 0;
        // With a 5-second wait between attempts, 120 attempts cap the retries at about ten minutes
        // of waiting.
        while (attempt < 120 && !stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope for each attempt gives each try its own PosDbContext, because this
                // hosted service is a singleton.
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
                await store.LoadAsync(db, stoppingToken);
                cache.TryRemove(Options.DefaultName);
                await loyaltyStore.LoadAsync(db, stoppingToken);
                loyaltyCache.TryRemove(Options.DefaultName);
                // If the loyalty load fails, the next attempt reloads the delivery settings too.
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Ba\u011flant\u0131 ayarlar\u0131 okunamad\u0131; yeniden denenecek.");
            }
            // A cancelled delay ends the loop instead of throwing.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); } catch (OperationCanceledException) { break; }
            attempt++;
        }
    }
}
