using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// Keeps the delivery channels' item availability in step with the POS sold-out marks: on every
/// mark change, relay reconnect and every few minutes, the products whose state differs from
/// what the channels last confirmed are sent through the relay, and items a channel could not
/// map yet are retried. Results go to the <see cref="ChannelAvailabilityLedger"/>. Only one send
/// runs at a time (<see cref="ExclusiveAsync{T}"/>), menu syncs included.
/// </summary>
public sealed class ChannelAvailabilitySync(
    IServiceScopeFactory scopes, IDeliveryRelay relay, ChannelAvailabilitySignal signal,
    PosEventPublisher events, TimeProvider time, ILogger<ChannelAvailabilitySync> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Runs <paramref name="work"/> while no availability send is in flight.</summary>
    public async Task<T> ExclusiveAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { return await work(ct); }
        finally { _gate.Release(); }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        relay.Connected += signal.Signal;
        relay.ItemAvailabilityFailed += OnFailedAsync;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await signal.WaitAsync(Interval, stoppingToken); }
                catch (OperationCanceledException) { return; }
                if (relay.State != RelayConnectionState.Connected) continue;
                try { await ExclusiveAsync(SyncOnceAsync, stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Channel availability sync failed; it is retried on the next round");
                }
            }
        }
        finally
        {
            relay.Connected -= signal.Signal;
            relay.ItemAvailabilityFailed -= OnFailedAsync;
        }
    }

    private async Task<bool> SyncOnceAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var availability = scope.ServiceProvider.GetRequiredService<ProductAvailabilityService>();
        if (!availability.PublishToChannels) return false;
        var soldOut = await availability.EffectiveAsync(ct);
        var ledger = await ChannelAvailabilityLedger.LoadAsync(db, ct);
        var now = time.GetUtcNow();

        var products = await db.Products.AsNoTracking().Where(p => p.IsActive)
            .Select(p => new { p.Id, p.ShortCode, p.SoldOutAt }).ToListAsync(ct);
        // The channel code is the one the menu snapshot sends: the short code, else the id.
        var changes = products
            .Select(p => (ProductId: p.Id, Code: p.ShortCode ?? p.Id.ToString(), SoldOut: soldOut(p.SoldOutAt)))
            .Where(p => p.SoldOut != ledger.SentSoldOut(p.ProductId))
            .ToList();
        var touched = new HashSet<Guid>(changes.Select(c => c.ProductId));
        if (changes.Count > 0)
        {
            var result = await relay.SetItemAvailabilityAsync(ToChanges(changes), [], ct);
            ledger.Apply(changes, result, now);
        }

        foreach (var (channel, items) in ledger.UnmappedRetries(now - RetryAfter, touched))
        {
            var result = await relay.SetItemAvailabilityAsync(ToChanges(items), [(DeliveryChannelKind)channel], ct);
            ledger.ApplyChannel(items, channel, result, now);
            touched.UnionWith(items.Select(i => i.ProductId));
        }

        if (touched.Count == 0) return false;
        await ledger.SaveAsync(db, now, ct);
        await PublishAsync(ledger, touched, soldOut, products.ToDictionary(p => p.Id, p => p.SoldOutAt), now);
        return true;
    }

    /// <summary>A channel refused an availability change: its rows turn rejected.</summary>
    private Task OnFailedAsync(RelayItemAvailabilityFailedEnvelope env) => ExclusiveAsync(async ct =>
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
        var ledger = await ChannelAvailabilityLedger.LoadAsync(db, ct);
        var changed = ledger.ApplyFailure(env);
        if (changed.Count == 0) return false;
        var now = time.GetUtcNow();
        await ledger.SaveAsync(db, now, ct);
        foreach (var id in changed)
            await events.ProductChannelAvailabilityChanged(new ProductChannelAvailabilityChangedEvent(
                id, ledger.ChannelsFor(id, ledger.SentSoldOut(id), running: true), now));
        logger.LogWarning("Channel {Channel} refused availability of {Count} products: {Reason}",
            env.Channel, changed.Count, env.Message ?? env.Reason);
        return true;
    }, CancellationToken.None);

    private async Task PublishAsync(ChannelAvailabilityLedger ledger, IEnumerable<Guid> ids,
        Func<DateTimeOffset?, bool> soldOut, IReadOnlyDictionary<Guid, DateTimeOffset?> marks, DateTimeOffset now)
    {
        foreach (var id in ids)
            await events.ProductChannelAvailabilityChanged(new ProductChannelAvailabilityChangedEvent(
                id, ledger.ChannelsFor(id, soldOut(marks.GetValueOrDefault(id)), running: true), now));
    }

    private static List<ItemAvailabilityChange> ToChanges(IEnumerable<(Guid ProductId, string Code, bool SoldOut)> items)
        => items.Select(i => new ItemAvailabilityChange { PosProductCode = i.Code, IsAvailable = !i.SoldOut }).ToList();
}
