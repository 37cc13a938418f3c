/*
 * Loads delivery channel orders with their POS orders and records relay rejections of delivery
 * orders. AcceptAsync and ApplyOrderRejectAsync both load the order with its lines, modifiers and
 * payments through GetFullOrderAsync. The reject path marks the channel order rejected, adds a
 * security event and saves once. It then publishes two realtime events after that save.
 * NextOrderNoAsync gives the next order number within a business date.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Printing.Templates;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ContractDeliveryOrderStatus = Galvotec.Pos.Contracts.Delivery.DeliveryOrderStatus;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    /// <summary>
    /// Throws NotFoundException when no channel order has this id or its linked order is gone;
    /// nothing is changed or saved.
    /// </summary>
    public async Task<(ChannelOrder ChannelOrder, Order Order)> AcceptAsync(Guid id, CancellationToken ct)
    {
        var co = await _db.ChannelOrders.FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotFoundException(Messages.DeliveryOrderNotFound, id);
        var order = await GetFullOrderAsync(co.OrderId, ct);
        return (co, order);
    }

    /// <summary>
    /// AsSplitQuery loads the two collection includes in separate queries, so lines and payments
    /// are not multiplied against each other in one joined result.
    /// </summary>
    private async Task<Order> GetFullOrderAsync(Guid orderId, CancellationToken ct)
        => await _db.Orders
               .Include(o => o.Lines).ThenInclude(l => l.Modifiers)
               .Include(o => o.Payments)
               .AsSplitQuery()
               .FirstOrDefaultAsync(o => o.Id == orderId, ct)
           ?? throw new NotFoundException(Messages.OrderNotFound, orderId);
    
    public async Task ApplyOrderRejectAsync(Guid relayOrderId, DeliveryOrderStatus rejected, string? error, DeliveryOrderStatus? current, DateTimeOffset at, CancellationToken ct)
    {
        var co = await _db.ChannelOrders.FirstOrDefaultAsync(x => x.RelayOrderId == relayOrderId, ct);
        // An unknown relay order id is only logged: no exception, no save, no events.
        if (co is null)
        {
            _log.LogWarning(Messages.WarningDeliveryRejectRelayOrderIdProfile, relayOrderId);
            return;
        }
        var order = await GetFullOrderAsync(co.OrderId, ct);
        IntegrationContext.Stamp(_audit, IntegrationContext.DeliveryUserId, IntegrationContext.DeliveryUserName, IntegrationContext.DeliverySource);
        // A blank or whitespace error falls back to the default message; " timeout " becomes
        // "timeout".
        var reason = string.IsNullOrWhiteSpace(error) ? Messages.DeliveryRejected : error.Trim();
        // The cast maps by underlying numeric value, not by name.
        var status = (ChannelOrderStatus)rejected;
        co.MarkRelayRejected(status, DomainMessages.Format(Messages.DeliveryRejectedFormat, StatusLabel(status), reason), _clock.Now);
        // The security event gets the reason cut to 200, while the channel order text and the
        // events get it whole.
        _db.AddSecurityEvent(IntegrationContext.DeliverySource, Messages.SecurityEventDeliveryRejected, co.Id.ToString(), new { OrderNo = order.OrderNo, Rejected = rejected.ToString(), Current = current?.ToString(), Error = Truncate(reason, 200), At = at });
        // Events go out only after this save returns; if it throws, nothing is published.
        await _db.SaveChangesAsync(ct);
        _log.LogWarning(Messages.DeliveryOrderRejected, order.OrderNo, rejected, reason);
        ContractDeliveryOrderStatus? currentStatus = current.HasValue ? (ContractDeliveryOrderStatus)current.Value : null;
        // DisplayCode falls back to ChannelOrderId when null; the event time is the current UTC
        // time, not at.
        await _events.DeliveryStatusRejected(new DeliveryStatusRejectedEvent(co.Id, order.Id, order.OrderNo, (Galvotec.Pos.Contracts.Delivery.DeliveryChannel)co.Channel, co.DisplayCode ?? co.ChannelOrderId, (ContractDeliveryOrderStatus)rejected, currentStatus, reason, DateTimeOffset.UtcNow));
        await _events.DeliveryOrderChanged(ToEvent(co, order, Messages.DeliveryOrderChangedRejected));
    }

    private async Task PublishOrderChangedAsync(Order order, string kind, OpContext ctx)
    {
        await _events.OrderChanged(new OrderChangedEvent(order.Id, order.OrderNo, order.TableId, order.Type, order.Status, order.TotalAmount, order.PaidAmount, kind, ctx.Now, ctx.DeviceId));
    }
    
    public async Task<int> NextOrderNoAsync(DateOnly date, CancellationToken ct)
    {
        // The nullable cast makes MaxAsync give null for a date with no orders, so the first order
        // gets 1; after 41 it gives 42.
        var max = await _db.Orders.Where(o => o.BusinessDate == date).MaxAsync(o => (int?)o.OrderNo, ct);
        return (max ?? 0) + 1;
    }
}
