/*
 * Collects per-item stock quantity deltas from Enqueue into a bounded channel. A background loop
 * takes a batch, waits 200 ms, and sums every queued batch into one delta per item. For each
 * active item whose net delta is negative, it reads the current quantity as the sum of that item's
 * movements and rebuilds the previous quantity by subtracting the delta. It raises an alert only
 * when the status value rose. The shared alerts cache is refreshed once per batch, before the
 * first alert is sent.
 */
using System.Threading.Channels;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Min stok alarmı — stok hareketlerinin delta'ları bounded Channel ile
/// burada işlenir. ~200 ms coalesce window: pencere boyunca gelen delta'lar
/// toplanır, düşen her malzemenin stok durumu kötüleştiyse alarm olayı itilir.
/// </summary>
public sealed class StockAlertMonitor : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly PosEventPublisher _events;
    private readonly StockAlertsCache _alerts;
    private readonly ILogger<StockAlertMonitor> _log;
    private long _processed;
    /// <summary>
    /// The channel holds at most 1000 batches. When it is full, a new write discards the oldest
    /// batch, and those deltas never reach the alarm check.
    /// </summary>
    private readonly Channel<IReadOnlyDictionary<Guid, decimal>> _channel =
        System.Threading.Channels.Channel.CreateBounded<IReadOnlyDictionary<Guid, decimal>>(
            new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest });

    public StockAlertMonitor(
        IServiceScopeFactory scopes,
        PosEventPublisher events,
        StockAlertsCache alerts,
        ILogger<StockAlertMonitor> logger)
    {
        _scopes = scopes;
        _events = events;
        _alerts = alerts;
        _log = logger;
    }

    /// <summary>Testlerde kuyruğun tamamen beslendiğini bilmek için — SaveChanges sonrası
    /// TryWrite'ın processed ile monoton karşılaştırması. Production path etkilenmez.</summary>
    public long Processed => Interlocked.Read(ref _processed);

    public void Enqueue(IReadOnlyDictionary<Guid, decimal> deltas)
    {
        // Boş delta seti queue'lanmaz.
        if (deltas.Count == 0) return;
        // With DropOldest, TryWrite does not block the caller. Its result is ignored.
        _channel.Writer.TryWrite(deltas);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The finally block counts one per loop pass, whether it succeeded or failed. It
            // counts merged batches, not Enqueue calls.
            try
            {
                var first = await _channel.Reader.ReadAsync(stoppingToken);
                // ~200 ms coalesce window: pencere boyunca gelen delta'ları
                // toplu snapshot'a yığ.
                await Task.Delay(200, stoppingToken);
                // Copying the first batch keeps the caller's dictionary unchanged while sums are
                // added. For example, {A:-2} followed by {A:-3, B:+1} gives {A:-5, B:+1}.
                var union = new Dictionary<Guid, decimal>(first);
                while (_channel.Reader.TryRead(out var more))
                    foreach (var (id, qty) in more)
                        union[id] = union.GetValueOrDefault(id) + qty;
                await ProcessAsync(union, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception e) { _log.LogWarning(e, "Stok alarm kontrolü başarısız"); }
            finally { Interlocked.Increment(ref _processed); }
        }
    }

    private async Task ProcessAsync(IReadOnlyDictionary<Guid, decimal> deltas, CancellationToken ct)
    {
        // Only items whose net delta is negative are checked. An item can appear here without an
        // active stock row, and the loop then skips it.
        var ids = deltas.Where(d => d.Value < 0).Select(d => d.Key).ToList();
        if (ids.Count == 0) return;
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var items = await db.StockItems.AsNoTracking()
            .Where(i => ids.Contains(i.Id) && i.IsActive).ToListAsync(ct);
        // Güncel miktar: hareketlerin malzeme bazında toplamı.
        var qtyByItem = await db.StockMovements.AsNoTracking()
            .Where(m => ids.Contains(m.StockItemId))
            .GroupBy(m => m.StockItemId)
            .Select(g => new { g.Key, Qty = g.Sum(m => m.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Qty, ct);

        var cacheRefreshed = false;
        foreach (var i in items)
        {
            var currentQty = StockMath.Qty(qtyByItem.GetValueOrDefault(i.Id));
            // For example, a current quantity of 3 with a delta of -5 gives a previous quantity of
            // 8.
            var previousQty = StockMath.Qty(currentQty - deltas[i.Id]);
            var isStatus = InventoryAnalytics.Status(currentQty, i.MinQuantity);
            var wasStatus = InventoryAnalytics.Status(previousQty, i.MinQuantity);
            // && binds first, so the check skips two cases: items with no minimum that were
            // already at or below zero, and any item whose status value did not increase.
            if (i.MinQuantity is null && previousQty <= 0 || isStatus <= wasStatus)
                continue;
            // Alarm itilmeden önce cache bir kez tazelenir.
            if (!cacheRefreshed)
            {
                // The cache is refreshed only in batches that actually raise an alert.
                await _alerts.RefreshNowAsync(ct);
                cacheRefreshed = true;
            }
            await _events.StockAlertRaised(new StockAlertRaisedEvent(
                i.Id, i.Name, i.Code, i.Unit.ToDto(),
                currentQty, i.MinQuantity,
                isStatus, wasStatus, DateTimeOffset.UtcNow));

            _log.LogInformation("Stok alarmı: {Name} {Qty}/{Min} ({State})",
                i.Name, currentQty, i.MinQuantity, isStatus);
        }
    }
}
