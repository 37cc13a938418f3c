using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Kiosk;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Recipes;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Adapters.Normalization;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;
using Galvotec.Pos.Delivery.State;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Customers;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Stock;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DeliveryChannel = Galvotec.Pos.Core.Delivery.DeliveryChannel;
using DeliveryOrderStatus = Galvotec.Pos.Contracts.Delivery.DeliveryOrderStatus;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// Intake, normalization and state management for orders arriving from delivery platforms
/// (Wolt/Yemeksepeti/Getir/Trendyol).
/// </summary>
public sealed partial class DeliveryOrderService
{
    // Fixed product ids for the catch-all, fee and adjustment lines.
    public static readonly Guid UnmappedProductId = new(aua.ezu.ru());
    // Fixed ids for the synthesized POS sale lines that don't correspond to a POS product.
    public static readonly Guid DeliveryFeeProductId = new(aua.ezu.rV());
    public static readonly Guid AdjustmentProductId = new(aua.ezu.rv());
    private static readonly JsonSerializerOptions JsonOptions = PosJson.Options;
    /// <summary>
    /// Cuts to maxLength characters, so "abcdef" with 4 gives "abcd"; shorter strings come back
    /// unchanged.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];

    private static IReadOnlyList<KitchenTicketEvent> BuildKitchenTickets(Order order, IReadOnlyList<OrderLine> lines, KitchenTicketKind kind)
    {
        // One ticket per kitchen station; lines are sorted by LineNo first so each ticket keeps
        // the order's line order. An empty line list yields no tickets.
        return lines.OrderBy(l => l.LineNo).GroupBy(l => l.KitchenStation).Select(g =>
        {
            Guid ticketId = Ids.New();
            KitchenTicketKind ticketKind = kind;
            Guid orderId = order.Id;
            int orderNo = order.OrderNo;
            const OrderType orderType = OrderType.Delivery;
            // Channel name and external reference joined by a fixed separator and trimmed, so a
            // missing part doesn't leave stray spaces.
            string reference =  (order.ChannelName + aua.ezu.db() + order.ExternalReference).Trim() ;
            string station =  g.Key ;
            var ticketLines =  g.Select(l => new KitchenTicketLine(l.Id, l.ProductName, l.PortionName, l.Quantity,
                l.Modifiers.Select(m => m.Name).ToList(), l.Note, l.GuestNo,
                kind == KitchenTicketKind.Void ? l.VoidReason : null, OrderService.A(l), l.IsComplimentary,
                Galvotec.Pos.Core.Menu.StationList.Parse(l.ExtraStations, l.KitchenStation))).ToList() ;
            var createdAt =  DateTimeOffset.Now ;
            string note =  order.Note ;
            string customerName =  order.CustomerName ;
            return new KitchenTicketEvent(ticketId, ticketKind, orderId, orderNo, null, orderType, reference, station, ticketLines, createdAt, note,
                null, null, customerName, order.ChannelName,
                false);
        }).ToList();
    }
    /// <summary>
    /// Known channels get fixed display names; any other value falls back to its enum name.
    /// </summary>
    public static string ChannelName(DeliveryChannel channel) => channel switch
    {
        DeliveryChannel.Wolt => aua.ezu.rs(),
        DeliveryChannel.Yemeksepeti => aua.ezu.rT(),
        DeliveryChannel.Getir => aua.ezu.rt(),
        DeliveryChannel.Trendyol => aua.ezu.rU(),
        _ => channel.ToString()
    };
    /// <summary>
    /// Maps a channel order and its POS sale to the client DTO. The contact phone is withheld once
    /// the channel order is terminal. The offered statuses are the state machine's next states that
    /// pass its check as a user command for this fulfillment type.
    /// </summary>
    public static DeliveryOrderDto ToDto(Galvotec.Pos.Core.Delivery.ChannelOrder co, Order o) => new(
        co.Id, o.Id, o.OrderNo, co.RelayOrderId,
        co.Channel, co.ChannelOrderId, co.DisplayCode, co.Status, co.Fulfillment,
        co.PaymentKind, co.ChannelTotal, co.CollectOnDelivery, o.TotalAmount, o.Balance, o.Status,
        co.CustomerName, co.IsTerminal ? null : co.ContactPhone,
        o.DeliveryAddress, o.Note, co.CourierName, co.PreparationMinutes,
        co.AutoAccepted, co.IsTest, co.IsScheduled, co.ScheduledFor, co.UnmappedItems,
        co.PlacedAt, co.ReceivedAt, co.AcceptBy, co.EstimatedDeliveryAt, co.UpdatedAt,
        // Only the next statuses a user may set; a failed order doesn't offer Cancelled.
        DeliveryOrderStateMachine.NextStates(co.Status)
            .Where(s => DeliveryOrderStateMachine
                .Check(co.Status, s, co.Fulfillment, StatusSource.UserCommand).Succeeded)
            .Where(s => co.Status != ChannelOrderStatus.Failed
                        || s != Galvotec.Pos.Delivery.Model.DeliveryOrderStatus.Cancelled)
            .Select(s => (DeliveryOrderStatus)s).ToList(),
        co.StatusNote, co.LastRelayError,
        co.RelayRejectionPending,
        co.RelayRejectedStatus.HasValue
            ? (DeliveryOrderStatus)co.RelayRejectedStatus.Value : null,
        co.RelayRejectedAt, co.CourierId);
    /// <summary>
    /// Builds the realtime update event; change names what happened, and the timestamp is taken
    /// when the event is built, not when the order changed.
    /// </summary>
    private static DeliveryOrderEvent ToEvent(Galvotec.Pos.Core.Delivery.ChannelOrder channelOrder, Order order, string change) => new(
        channelOrder.Id, order.Id, order.OrderNo, channelOrder.Channel, channelOrder.DisplayCode, channelOrder.Status,
        channelOrder.ChannelTotal, channelOrder.AutoAccepted, channelOrder.AcceptBy, change, DateTimeOffset.Now);
    /// <summary>
    /// A resolved line carries its draft, its discount, and a label that is set only when the item
    /// couldn't be mapped to a POS product.
    /// </summary>
    private sealed record ResolvedLine(OrderLineDraft Draft, decimal Discount, string? UnmappedLabel);
}
