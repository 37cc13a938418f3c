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
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;
using Galvotec.Pos.Delivery.State;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DeliveryChannel = Galvotec.Pos.Core.Delivery.DeliveryChannel;
using DeliveryOrderStatus = Galvotec.Pos.Contracts.Delivery.DeliveryOrderStatus;
using ModelStatus = Galvotec.Pos.Delivery.Model.DeliveryOrderStatus;
using ContractChannel = Galvotec.Pos.Contracts.Delivery.DeliveryChannel;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// Intake, normalization and state management for orders arriving from delivery platforms
/// (Wolt/Yemeksepeti/Getir/Trendyol).
/// </summary>
public sealed partial class DeliveryOrderService
{
    // Fixed product ids for the catch-all, fee and adjustment lines.
    public static readonly Guid UnmappedProductId = FixedId(aua.ezu.ru());
    // Fixed ids for the synthesized POS sale lines that don't correspond to a POS product.
    public static readonly Guid DeliveryFeeProductId = FixedId(aua.ezu.rV());
    public static readonly Guid AdjustmentProductId = FixedId(aua.ezu.rv());

    /// <summary>
    /// The held text as a Guid; a text that is not a Guid gives the same Guid on every run, drawn
    /// from its UTF-8 bytes, so the type still starts and the three ids stay apart.
    /// </summary>
    private static Guid FixedId(string held)
        => Guid.TryParse(held, out var id)
            ? id
            : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(held)));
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
            // Channel name and external reference joined by a fixed separator and trimmed, so a
            // missing part doesn't leave stray spaces.
            string reference =  (order.ChannelName + aua.ezu.db() + order.ExternalReference).Trim() ;
            var ticketLines =  g.Select(l => new KitchenTicketLine(l.Id, l.ProductName, l.PortionName, l.Quantity,
                l.Modifiers.Select(m => m.Name).ToList(), l.Note, l.GuestNo,
                kind == KitchenTicketKind.Void ? l.VoidReason : null, OrderService.KitchenModifiers(l), l.IsComplimentary,
                Galvotec.Pos.Core.Menu.StationList.Parse(l.ExtraStations, l.KitchenStation))).ToList() ;
            var createdAt =  DateTimeOffset.Now ;
            return new KitchenTicketEvent(ticketId, kind, order.Id, order.OrderNo, null, OrderType.Channel, reference, g.Key, ticketLines, createdAt, order.Note,
                null, null, order.CustomerName, order.ChannelName,
                false);
        }).ToList();
    }
    /// <summary>
    /// Known channels get fixed display names; any other value falls back to its enum name.
    /// </summary>
    public static string ChannelName(DeliveryChannel channel) => channel switch
    {
#if false // Wolt is no channel of the core's DeliveryChannel enum
        DeliveryChannel.Wolt => aua.ezu.rs(),
#endif
        DeliveryChannel.Yemeksepeti => aua.ezu.rT(),
        DeliveryChannel.Getir => aua.ezu.rt(),
        DeliveryChannel.Trendyol => aua.ezu.rU(),
        _ => channel.ToString()
    };
    /// <summary>
    /// Maps a channel order and its POS sale to the client DTO. The contact phone is withheld once
    /// the channel order is terminal. The offered statuses are the state machine's next states that
    /// pass its check as a user command for this fulfillment type. The channel enums carry the
    /// same numbers in the core, the delivery library and the contracts, so they are cast.
    /// </summary>
    public static DeliveryOrderDto ToDto(Galvotec.Pos.Core.Delivery.ChannelOrder co, Order o) => new(
        co.Id, o.Id, o.OrderNo, co.RelayOrderId,
        (ContractChannel)co.Channel, co.ChannelOrderId, co.DisplayCode, (DeliveryOrderStatus)co.Status,
        (DeliveryFulfillment)co.Fulfillment, (DeliveryPaymentKind)co.PaymentKind, co.ChannelTotal, co.CollectOnDelivery, o.TotalAmount, o.Balance, o.Status,
        co.CustomerName, co.IsTerminal ? null : co.ContactPhone,
        o.DeliveryAddress, o.Note, co.CourierName, co.PreparationMinutes,
        co.AutoAccepted, co.IsTest, co.IsScheduled, co.ScheduledFor, co.UnmappedItems,
        co.PlacedAt, co.ReceivedAt, co.AcceptBy, co.EstimatedDeliveryAt, co.UpdatedAt,
        // Only the next statuses a user may set. A terminal order (UnDelivered included, which the
        // delivery library's state machine does not know) offers none.
        co.IsTerminal || !Enum.IsDefined((ModelStatus)co.Status)
            ? Array.Empty<DeliveryOrderStatus>()
            : DeliveryOrderStateMachine.NextStates((ModelStatus)co.Status)
                .Where(s => DeliveryOrderStateMachine
                    .Check((ModelStatus)co.Status, s, (FulfillmentType)co.Fulfillment, StatusSource.Pos).Succeeded)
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
        channelOrder.Id, order.Id, order.OrderNo, (ContractChannel)channelOrder.Channel,
        channelOrder.DisplayCode ?? channelOrder.ChannelOrderId, (DeliveryOrderStatus)channelOrder.Status,
        channelOrder.ChannelTotal, channelOrder.AutoAccepted, channelOrder.AcceptBy, change, DateTimeOffset.Now);
#if false // repeats DeliveryLineDraft in DeliveryOrderService.Host.cs, the copy built (the name DeliveryOrderService.Lines.cs uses)
    /// <summary>
    /// A resolved line carries its draft, its discount, and a label that is set only when the item
    /// couldn't be mapped to a POS product.
    /// </summary>
    private sealed record ResolvedLine(OrderLineDraft Draft, decimal Discount, string? UnmappedLabel);
#endif
}
