/*
 * Lists delivery-channel orders and channel menu mappings for read-only display, querying without
 * change tracking. ListAsync filters channel orders by status, takes the newest few, then loads
 * the linked POS orders in one batch query and pairs them in memory. ListMenuMappingsAsync sorts
 * the mappings, then batch-loads product and modifier names by distinct id and attaches them to
 * each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    public async Task<IReadOnlyList<DeliveryOrderDto>> ListAsync(
        DeliveryOrderStatus? status,
        bool activeOnly,
        int take,
        CancellationToken ct)
    {
        IQueryable<ChannelOrder> q = _db.ChannelOrders.AsNoTracking();

        // An explicit status takes precedence, so activeOnly is ignored whenever a status is
        // given.
        if (status is not null)
        {
            var st = (int)status.Value;
            // Matches by numeric value, so the contract and core status enums must share values
            // for this filter to work.
            q = q.Where(r => (int)r.Status == st);
        }
        else if (activeOnly)
        {
            q = q.Where(r =>
                (int)r.Status != (int)ChannelOrderStatus.Delivered &&
                (int)r.Status != (int)ChannelOrderStatus.Cancelled &&
                (int)r.Status != (int)ChannelOrderStatus.Rejected &&
                (int)r.Status != (int)ChannelOrderStatus.UnDelivered);
        }

        var rows = await q
            .OrderByDescending(r => r.ReceivedAt)
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(ct);

        var ids = rows.Select(r => r.OrderId).ToList();
        var orders = await _db.Orders
            .AsNoTracking()
            .Where(o => ids.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, ct);

        // Channel orders whose POS order was not found are dropped, so the list can be shorter
        // than the requested count; the newest-first order is kept.
        return rows
            .Where(r => orders.ContainsKey(r.OrderId))
            .Select(r => ToDto(r, orders[r.OrderId]))
            .ToList();
    }

    public async Task<IReadOnlyList<ChannelMenuMappingDto>> ListMenuMappingsAsync(
        Galvotec.Pos.Contracts.Delivery.DeliveryChannel? channel,
        CancellationToken ct)
    {
        var query = _db.ChannelMenuMappings.AsNoTracking().AsQueryable();
        if (channel.HasValue)
        {
            var c = channel.Value;
            query = query.Where(m => m.Channel == (Galvotec.Pos.Core.Delivery.DeliveryChannel)c);
        }

        var rows = await query
            .OrderBy(m => m.Channel)
            .ThenBy(m => m.ChannelItemId)
            .ToListAsync(ct);

        var productIds = rows.Where(r => r.ProductId.HasValue).Select(r => r.ProductId!.Value).ToList();
        var modifierIds = rows.Where(r => r.ModifierId.HasValue).Select(r => r.ModifierId!.Value).ToList();
        // Deduplicating keeps the IN lists of the name lookups short when many mappings share a
        // product or modifier.
        productIds = productIds.Distinct().ToList();
        modifierIds = modifierIds.Distinct().ToList();

        var products = await _db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var modifiers = await _db.Modifiers
            .AsNoTracking()
            .Where(m => modifierIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, m => m.Name, ct);

        return rows.Select(r => new ChannelMenuMappingDto(
                r.Id, (Galvotec.Pos.Contracts.Delivery.DeliveryChannel)r.Channel,
                r.ChannelStoreId == ChannelMenuMapping.AnyStore ? null : r.ChannelStoreId,
                r.ChannelItemId, r.Kind, r.ProductId,
                products.GetValueOrDefault(r.ProductId ?? Guid.Empty),
                r.PortionId, r.ModifierId,
                modifiers.GetValueOrDefault(r.ModifierId ?? Guid.Empty),
                r.Note))
            .ToList();
    }
}
