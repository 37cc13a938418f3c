/*
 * Builds a menu snapshot for delivery channels from the catalog, and marks a channel order as
 * delivered. The snapshot reads settings, active categories in sort order, active non-open-price
 * products with portions and modifier groups, tax rates and active modifier groups, then maps each
 * category through MapCategory with the caller's sold-out predicate. Marking delivered finds the
 * channel order by relay id and runs a POS-sourced status transition.
 */
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    public async Task<MenuSnapshot> BuildMenuSnapshotAsync(Func<DateTimeOffset?, bool> soldOut, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(_db, ct);

        var categories = await (from c in _db.Categories.AsNoTracking()
            where c.IsActive
            orderby c.SortOrder
            select c).ToListAsync(ct);

        // Open-price products are filtered out, so they never reach the snapshot; the split query
        // loads each include separately instead of one joined result.
        var products = await _db.Products.AsNoTracking()
            .Include(p => p.Portions)
            .Include(p => p.ModifierGroups)
            .Where(p => p.IsActive && !p.IsOpenPrice)
            .AsSplitQuery()
            .ToListAsync(ct);

        var taxes = await _db.TaxRates.AsNoTracking().ToDictionaryAsync((TaxRate t) => t.Id, (TaxRate t) => t.RatePercent, ct);

        var groups = await _db.ModifierGroups.AsNoTracking()
            .Include(g => g.Modifiers)
            .Where(g => g.IsActive)
            .ToDictionaryAsync((ModifierGroup g) => g.Id, ct);

        return new MenuSnapshot
        {
            Currency = settings.CurrencyCode,
            Categories = categories.Select(c => MapCategory(c, products, taxes, groups, soldOut)).ToList()
        };
    }

    public async Task MarkDeliveredAsync(Guid relayOrderId, string? reason, CancellationToken ct)
    {
        var entry = await _db.ChannelOrders.FirstOrDefaultAsync((ChannelOrder o) => o.RelayOrderId == relayOrderId, ct);
        // An unknown relay id is only logged, so nothing changes and no error reaches the caller.
        if (entry == null)
        {
            _log.LogWarning("[Pos] SetOrderStatus: relayOrderId={RelayOrderId} entry bulunamadı", relayOrderId);
            return;
        }

        Order order = await GetFullOrderAsync(entry.OrderId, ct);
        OpContext context = IntegrationContext.Delivery(_clock.Now);
        // A null reason falls back to the fixed default text.
        await TransitionAsync(entry, order, ChannelOrderStatus.Delivered, StatusSource.Pos, context, null, reason ?? "Paket sahibine teslim edildi", null, false, ct);
    }
}
