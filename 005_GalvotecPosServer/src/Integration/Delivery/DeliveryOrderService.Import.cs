/*
 * Turns one normalized delivery-channel order into a POS order, its channel record, an audit entry
 * and a received event, then may auto-accept it. A duplicate check runs first, then customer
 * matching, building the order lines, bringing the POS total to the channel's total, and an online
 * payment. Nothing is written until the single save. Audit, event and auto-accept run only after
 * that save succeeds. The method returns null for a duplicate or a failed save, and otherwise the
 * channel order's id.
 */
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Rules;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using FulfillmentType = Galvotec.Pos.Delivery.Model.FulfillmentType;
using PaymentKind = Galvotec.Pos.Delivery.Model.PaymentKind;
using DeliveryChannel = Galvotec.Pos.Core.Delivery.DeliveryChannel;
using MoneyMath = Galvotec.Pos.Core.Common.MoneyMath;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// Normalized delivery payload → Order(Open) + ChannelOrder + audit.
/// Dedupe on the relay order id or (channel, store, channelOrderId): replayed webhooks are
/// skipped without creating a second POS order.
/// </summary>
public sealed partial class DeliveryOrderService
{
    public async Task<Guid?> ImportAsync(DeliveryOrder d, Guid relayOrderId, CancellationToken ct)
    {
        // The channel kinds carry the same numbers as the stored channel.
        var channel = (DeliveryChannel)d.Channel;
        // The duplicate test matches either the relay id or the channel, store and channel order
        // id together. A replayed webhook returns null before the license check or any other work.
        if (await _db.ChannelOrders.AsNoTracking().AnyAsync(c => c.RelayOrderId == relayOrderId || c.Channel == channel && c.ChannelStoreId == d.ChannelStoreId && c.ChannelOrderId == d.ChannelOrderId, ct))
        {
            _log.LogInformation("Delivery order already imported {Channel}/{OrderRef}", d.Channel, d.ChannelOrderId);
            return null;
        }
        _license.RequireModule(LicenseModule.Delivery);
        var actor = IntegrationContext.Delivery(_clock.Now);
        var options = _options.CurrentValue;
        var settings = await _settings.GetAsync(_db, ct);
        var businessDate = await _clock.GetBusinessDateAsync(_db, ct);
        var resolved = await BuildDeliveryLinesAsync(d, ct);
        Customer? customer = null;
        string? deliveryAddress = null;
        // The delivery text is the one-line address, plus " — " and the directions when they are
        // not blank.
        if (d.Address != null)
            deliveryAddress = string.Concat(d.Address.ToSingleLine(),
                string.IsNullOrWhiteSpace(d.Address.Directions)
                    ? string.Empty
                    : " — " + d.Address.Directions);
        // Only orders the restaurant's own courier delivers link a customer; other fulfilment types
        // keep just the channel name and no phone.
        if (d.Fulfillment == FulfillmentType.RestaurantCourier)
        {
            // If the phone does not normalize, no customer is linked, even for a
            // restaurant-courier order.
            var phone = Customer.NormalizePhone(d.Customer.ContactPhone);
            if (phone != null)
            {
                // Customers are found by the phone's lookup hash, not by comparing the phone
                // itself.
                var hash = FieldEncryption.LookupHash(phone);
                customer = await _db.Customers.Include(c => c.Addresses)
                    .FirstOrDefaultAsync(c => c.PhoneLookupHash == hash, ct);
                if (customer == null)
                {
                    var name = string.IsNullOrWhiteSpace(d.Customer.Name) ? "Müşteri" : d.Customer.Name;
                    customer = new Customer(name, phone, actor.Now);
                    _db.Customers.Add(customer);
                }
                var addr = d.Address;
                // A channel address is stored only when no saved address has the same first line,
                // ignoring case. District and city are not compared.
                if (addr != null && customer.Addresses.All(a =>
                        !string.Equals(a.AddressLine, addr.Line1, StringComparison.OrdinalIgnoreCase)))
                    customer.AddAddress(ChannelName(channel), addr.Line1, addr.District, addr.City,
                        addr.Directions);
            }
        }

        var orderNo = await NextOrderNoAsync(businessDate, ct);
        var order = Order.Open(new OrderOpenSpec(orderNo, businessDate, OrderType.Channel,
            null, null, 1, customer != null ? (Guid?)customer.Id : null,
            d.Customer.Name, deliveryAddress, ChannelName(channel),
            d.DisplayCode ?? d.ChannelOrderId, BuildNotes(d), null, settings.CurrencyCode), actor);
        _db.Orders.Add(order);
        foreach (var line in resolved)
        {
            var added = order.AddLine(line.Draft, actor);
            // A channel's per-line discount is applied as a fixed amount on the line just added.
            if (line.Discount > 0m)
                order.ApplyLineDiscount(added.Id, DiscountKind.Amount, line.Discount, "Kanal indirimi", actor);
        }

        if (d.Totals.DeliveryFee > 0m)
            order.AddLine(SyntheticLine(DeliveryOrderService.DeliveryFeeProductId, "Paket ücreti", d.Totals.DeliveryFee,
                options.DeliveryFeeVatRate), actor);
        // The order-level discount is capped at the subtotal, so it cannot exceed the goods.
        if (d.Totals.Discount > 0m)
            order.ApplyDiscount(DiscountKind.Amount, Math.Min(d.Totals.Discount, order.Subtotal), "Kanal indirimi", actor);
        // Any rounding or unmodelled charge is absorbed so the POS total equals the channel total.
        // For example, channel 100.00 against POS 98.50 gives a gap of 1.50, added as an
        // adjustment line. Channel 100.00 against POS 103.00 gives -3.00, so an existing 5.00
        // discount is set to 8.00.
        var gap = MoneyMath.Round(d.Totals.Total - order.TotalAmount);
        if (gap > 0m)
            order.AddLine(SyntheticLine(DeliveryOrderService.AdjustmentProductId, "Kanal kalemi", gap, options.DeliveryFeeVatRate), actor);
        else if (gap < 0m)
            order.ApplyDiscount(DiscountKind.Amount, MoneyMath.Round(order.DiscountAmount - gap), "Kanal indirimi", actor);
        // An order already paid online is settled with one channel payment for the remaining
        // balance. If no open cash session is found, the payment carries no session id.
        if (d.Payment.Kind == PaymentKind.OnlinePaid && order.Balance > 0m)
        {
            var session = await _cash.FindOpenSessionForPaymentAsync(null, ct);
            order.AddPayment(new PaymentDraft(PaymentType.ChannelPayment, order.Balance,
                Reference: d.ChannelOrderId, ExternalTransactionId: relayOrderId.ToString("N")), null,
                session?.Id, actor);
        }

        // Each unmapped item label is kept once and joined by newlines. The field stays null when
        // there are none.
        var unmapped = resolved.Where(r => r.UnmappedLabel != null).Select(r => r.UnmappedLabel!)
            .Distinct().ToList();
        // As with the customer link, the contact phone is kept only for restaurant-courier orders.
        var channelOrder = new ChannelOrder(relayOrderId, order.Id, channel: channel,
            channelOrderId: d.ChannelOrderId, channelStoreId: d.ChannelStoreId, displayCode: d.DisplayCode,
            fulfillment: (ChannelFulfillment)d.Fulfillment, paymentKind: (ChannelPaymentKind)d.Payment.Kind, channelTotal: d.Totals.Total,
            collectOnDelivery: d.Totals.CollectOnDelivery, customerName: d.Customer.Name,
            contactPhone: d.Fulfillment == FulfillmentType.RestaurantCourier ? d.Customer.ContactPhone : null,
            placedAt: d.PlacedAt, receivedAt: _clock.Now, acceptBy: d.AcceptBy,
            estimatedDeliveryAt: d.EstimatedDeliveryAt, isTest: d.IsTest, isScheduled: d.IsScheduled,
            scheduledFor: d.ScheduledFor,
            unmappedItems: unmapped.Count > 0 ? string.Join(Environment.NewLine, unmapped) : null);
        _db.ChannelOrders.Add(channelOrder);

        // The order, customer changes and channel order are all persisted here. Nothing after this
        // point runs unless the save succeeds.
        if (!await TrySaveAsync(order, businessDate, ct))
        {
            _log.LogInformation("No receipt printer — paged out, DeliveryReceiver dashboard fallback for relay {RelayId}", relayOrderId);
            return null;
        }

        _log.LogInformation("Delivery imported {Channel}/{OrderRef} as {OrderNo} total={Total} unmapped={Count}",
            d.Channel, d.DisplayCode ?? d.ChannelOrderId, order.OrderNo, order.TotalAmount, unmapped.Count);

        await WriteAuditAsync(order, "DeliveryIngested", actor);
        await _events.DeliveryOrderReceived(ToEvent(channelOrder, order, "delivery"));
        var autoAccept = await GetAutoAcceptAsync(ct);
        // The load figure for auto-accept counts every channel order in the five in-progress
        // statuses, with no filter by store.
        var openCount = await _db.ChannelOrders.AsNoTracking().CountAsync(c =>
            c.Status == ChannelOrderStatus.Accepted || c.Status == ChannelOrderStatus.Preparing ||
            c.Status == ChannelOrderStatus.Ready || c.Status == ChannelOrderStatus.OnTheWay ||
            c.Status == ChannelOrderStatus.HandedToCourier, ct);
        // The policy receives the local time of day from the clock and the current UTC instant.
        var decision = ToPolicy(autoAccept).Evaluate(d, new AutoAcceptContext(autoAccept.StoreOpen, openCount,
            TimeOnly.FromDateTime(_clock.Now.DateTime), DateTimeOffset.UtcNow, null));
        // On auto-accept, the order moves to Accepted as a system change with the policy's
        // preparation minutes. Otherwise the policy's reasons are only logged.
        if (decision.ShouldAutoAccept)
            await TransitionAsync(channelOrder, order, ChannelOrderStatus.Accepted, StatusSource.System, actor, null, "rule:auto-accept",
                decision.PreparationMinutes, true, ct);
        else
            _log.LogInformation("Auto-accept skipped for {OrderRef}: {Reasons}", order.OrderNo,
                string.Join(" / ", decision.Reasons));
        // The id returned is the channel order's id, not the POS order's.
        return channelOrder.Id;
    }
}
