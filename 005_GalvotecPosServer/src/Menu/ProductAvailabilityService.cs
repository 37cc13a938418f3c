using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;
using ProductSoldOutSource = Galvotec.Pos.Core.Menu.ProductSoldOutSource;

namespace Galvotec.Pos.Server.Menu;

/// <summary>
/// A product's sold-out mark: set or cleared on request (the server does not block a sale of a
/// sold-out product), announced on the hub and handed to the channel availability sync. A mark
/// holds for the business day it was set on (<see cref="AutoReopenAtDayStart"/>).
/// </summary>
public sealed class ProductAvailabilityService(
    PosDbContext db, BusinessClock clock, PosEventPublisher events, ChannelAvailabilitySignal signal,
    IDeliveryRelay relay, IConfiguration configuration)
{
    /// <summary>Sold-out marks end with the business day they were set on.</summary>
    public bool AutoReopenAtDayStart => true;

    /// <summary>Whether the delivery channels sell the same product strip as the branch ("Menu:PublishAvailabilityToChannels").</summary>
    public bool PublishToChannels => configuration.GetValue("Menu:PublishAvailabilityToChannels", true);

    /// <summary>Sets the requested state; repeating it changes nothing (<c>Changed</c> false).</summary>
    public async Task<ProductAvailabilityDto> SetAsync(Guid productId, bool soldOut, string source, string by,
        DateTimeOffset now, CancellationToken ct)
    {
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
                      ?? throw new NotFoundException(nameof(Product), productId);
        var isSoldOut = (await EffectiveAsync(ct))(product.SoldOutAt);
        var changed = isSoldOut != soldOut;
        if (changed)
        {
            if (soldOut)
                product.MarkSoldOut(now, by, source == SourceQr ? ProductSoldOutSource.QrImport : ProductSoldOutSource.Manual);
            else
                product.MarkAvailable(now);
            await db.SaveChangesAsync(ct);
            await events.ProductAvailabilityChanged(new ProductAvailabilityChangedEvent(
                [new ProductAvailabilityChange(product.Id, soldOut, product.SoldOutAt, product.SoldOutBy,
                    (Galvotec.Pos.Contracts.Menu.ProductSoldOutSource?)product.SoldOutSource, now)], source, now));
            signal.Signal();
        }
        return new ProductAvailabilityDto(product.Id, soldOut, product.SoldOutAt, product.SoldOutBy,
            (Galvotec.Pos.Contracts.Menu.ProductSoldOutSource?)product.SoldOutSource, now, changed);
    }

    /// <summary>The source name the QR menu passes for its own marks.</summary>
    private const string SourceQr = ProductAvailabilityReasons.QrMenu;

    /// <summary>Whether a product with the given mark counts as sold out now.</summary>
    public async Task<Func<DateTimeOffset?, bool>> EffectiveAsync(CancellationToken ct)
    {
        var dateAt = await clock.BusinessDateAtAsync(db, ct);
        var today = await clock.GetBusinessDateAsync(db, ct);
        var autoReopen = AutoReopenAtDayStart;
        return soldOutAt => ProductAvailabilityRules.IsEffectivelySoldOut(soldOutAt, autoReopen, dateAt, today);
    }

    /// <summary>The products sold out now, each with its per-channel delivery state.</summary>
    public async Task<ProductAvailabilityOverviewDto> OverviewAsync(CancellationToken ct)
    {
        var soldOut = await EffectiveAsync(ct);
        var ledger = await ChannelAvailabilityLedger.LoadAsync(db, ct);
        var running = relay.State == Galvotec.Pos.Delivery.Relay.RelayConnectionState.Connected;
        var marked = await db.Products.AsNoTracking().Where(p => p.SoldOutAt != null || p.IsActive).ToListAsync(ct);
        var items = marked
            .Select(p => (Product: p, SoldOut: soldOut(p.SoldOutAt)))
            .Where(x => x.SoldOut || ledger.SentSoldOut(x.Product.Id))
            .OrderBy(x => x.Product.Name)
            .Select(x => new ProductAvailabilityItemDto(x.Product.Id, x.Product.Name, x.SoldOut,
                x.SoldOut ? x.Product.SoldOutAt : null, x.SoldOut ? x.Product.SoldOutBy : null,
                x.SoldOut ? (Galvotec.Pos.Contracts.Menu.ProductSoldOutSource?)x.Product.SoldOutSource : null,
                x.Product.SoldOutAt, ledger.ChannelsFor(x.Product.Id, x.SoldOut, running)))
            .ToList();
        return new ProductAvailabilityOverviewDto(clock.Now, await clock.GetBusinessDateAsync(db, ct),
            AutoReopenAtDayStart, relay.State.ToString(), items);
    }
}

/// <summary>Wakes the channel availability sync when a product's mark changes.</summary>
public sealed class ChannelAvailabilitySignal
{
    private readonly SemaphoreSlim _pending = new(0, 1);

    public void Signal()
    {
        // At most one wake-up is pending; further signals before the sync runs add nothing.
        try { _pending.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>True when signalled, false when <paramref name="timeout"/> passed first.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _pending.WaitAsync(timeout, ct);
}

/// <summary>
/// Watches the business day: when a new day starts, yesterday's sold-out marks lapse, so the
/// channels are told at once.
/// </summary>
public sealed class ProductAvailabilityMonitor(
    IServiceScopeFactory scopes, ChannelAvailabilitySignal signal, ILogger<ProductAvailabilityMonitor> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateOnly? day = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = scopes.CreateScope();
                var today = await scope.ServiceProvider.GetRequiredService<BusinessClock>()
                    .GetBusinessDateAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), stoppingToken);
                if (day is not null && today != day)
                {
                    logger.LogInformation("Business day {Day} started; sold-out marks of {Previous} lapse", today, day);
                    signal.Signal();
                }
                day = today;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Business day could not be read for the availability monitor");
            }
            try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
