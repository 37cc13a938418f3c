/*
 * Handles carrier-reported status changes for delivery orders, removal of menu mappings, and two
 * reads: one delivery order, and the auto-accept setting. A carrier update is found by its relay
 * order id and checked by the delivery state machine with the channel as source. Only a passing
 * update loads the full order and goes through the shared TransitionAsync path. Mapping removal
 * needs the ManageMenu permission and signals the mapping notifier once the change is saved.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.State;

namespace Galvotec.Pos.Server.Integration.Delivery;

public sealed partial class DeliveryOrderService
{
    /// <summary>Carrier-reported status change. An unknown relay order is ignored; a transition the
    /// state machine refuses (or a no-op) is logged and dropped.</summary>
    public async Task ApplyCarrierStatusAsync(Guid relayOrderId, Galvotec.Pos.Delivery.Model.DeliveryOrderStatus status, string? message, CancellationToken ct)
    {
        ChannelOrder? channelOrder = await _db.ChannelOrders
            .FirstOrDefaultAsync(c => c.RelayOrderId == relayOrderId, ct);
        if (channelOrder is null) return;
        // UnDelivered is the core's own terminal status, unknown to the delivery library's state
        // machine, so a carrier update cannot move an order out of it.
        if (!Enum.IsDefined((Galvotec.Pos.Delivery.Model.DeliveryOrderStatus)channelOrder.Status)) return;

        // The stored status is cast to the library enum by numeric value, so the two status enums
        // must keep matching values.
        TransitionResult check = DeliveryOrderStateMachine.Check(
            (Galvotec.Pos.Delivery.Model.DeliveryOrderStatus)channelOrder.Status, status, (FulfillmentType)channelOrder.Fulfillment, StatusSource.Channel);
        if (!check.Succeeded || check.NoOp)
        {
            _log.LogInformation(
                "Carrier status ignored for relay order {RelayOrderId}: {From} -> {To} ({Error})",
                relayOrderId, channelOrder.Status, status, check.Error);
            return;
        }

        // The full order is loaded only after the check passes, so dropped updates cost a single
        // lookup.
        Order order = await GetFullOrderAsync(channelOrder.OrderId, ct);
        OpContext need = IntegrationContext.Delivery(_clock.Now);
        // The library status is cast to ChannelOrderStatus by number, which relies on the same
        // value alignment as the check above.
        await TransitionAsync(channelOrder, order, (ChannelOrderStatus)status, StatusSource.Channel, need,
            null, message, null, false, ct);
    }

    public async Task DeleteMappingAsync(Guid id, CancellationToken ct)
    {
        (await _opContexts.CreateAsync("delivery_mapping_delete", false, ct))
            .Require(Permission.ManageMenu);

        ChannelMenuMapping mapping = await _db.ChannelMenuMappings
            .FirstOrDefaultAsync(m => m.Id == id, ct)
            ?? throw new NotFoundException("ChannelMenuMapping", id);

        _db.ChannelMenuMappings.Remove(mapping);
        await _db.SaveChangesAsync(ct);
        // The signal is sent after SaveChanges, so anything it notifies sees the mapping already
        // gone.
        _mappingNotifier.Signal();
    }

    public async Task<DeliveryOrderDto> GetAsync(Guid id, CancellationToken ct)
    {
        ChannelOrder channelOrder = await _db.ChannelOrders.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new NotFoundException("ChannelOrder", id);

        // FirstAsync throws if the linked order row is missing, rather than returning null.
        Order order = await _db.Orders.AsNoTracking()
            .FirstAsync(o => o.Id == channelOrder.OrderId, ct);
        return ToDto(channelOrder, order);
    }

    public async Task<DeliveryAutoAcceptDto> GetAutoAcceptAsync(CancellationToken ct)
    {
        IntegrationSetting? row = await _db.IntegrationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == IntegrationSetting.DeliveryAutoAccept, ct);

        // A missing row or stored JSON null gives a default DTO, while malformed JSON makes the
        // deserializer throw.
        return row is not null
            ? JsonSerializer.Deserialize<DeliveryAutoAcceptDto>(row.ValueJson, JsonOptions) ?? new DeliveryAutoAcceptDto()
            : new DeliveryAutoAcceptDto();
    }
}
