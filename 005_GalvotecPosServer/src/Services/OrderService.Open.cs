/*
 * Opens a new order (dine-in, take-away or delivery), and rebuilds a payment response after a
 * fiscal job finishes. Opening runs license checks first, then table and reservation checks for
 * dine-in orders. It then resolves the customer, numbers the order within the business date, seats
 * it at the table and optionally starts a rent timer. Next it carries over reservation pre-order
 * lines, adds the requested lines, sends them to the kitchen and publishes one change event. All
 * of this goes through the shared db context, which the payment helper clears before it reloads.
 */
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Adisyon yaşam döngüsü + sipariş hareketleri + ödeme.
/// </summary>
public sealed partial class OrderService
{
    /// <summary>
    /// The optional reservationId is used only when a table is resolved; then that reservation's
    /// pre-order lines are moved onto the new order.
    /// </summary>
    private async Task<OrderDto> OpenOrderAsync(OpenOrderRequest request, CancellationToken ct, Guid? reservationId = null)
    {
        var context = await contexts.CreateAsync("orders.open", false, ct);
        var restaurant = await settings.GetAsync(db, ct);
        var businessDate = await clock.GetBusinessDateAsync(db, ct);
        var type = request.Type;
        // License checks run before anything is read or added, so an unlicensed dine-in order or a
        // blocked business day fails with no side effects.
        if (type == OrderType.DineIn)
            license.RequireModule(LicenseModule.Tables);
        await LicenseDayGate.EnsureCanStartBusinessDayAsync(license, db, clock, ct);

        Table? table = null;
        Area? area = null;
        if (type == OrderType.DineIn)
        {
            var tableId = request.TableId ?? throw new DomainException("Adisyon ya bir masaya ya da bir risk sahibine bağlı açılır.");
            table = await db.Tables.FirstOrDefaultAsync(t => t.Id == request.TableId && t.IsActive, ct)
                ?? throw new NotFoundException(nameof(Table), request.TableId);
            if (!table.IsAvailableForNewOrder) throw new DomainException("Bu masa meşgul veya arızalı; yeni adisyon açılamaz.");
            // Rezervasyonlu masada adisyon ancak OverrideReservation=true + RestaurantUse yetkisiyle açılır.
            var acceptableReservation = await reservations.LockedForTableAsync(table.Id, ct);
            // A locked reservation blocks the table unless the request sets OverrideReservation,
            // and the override still needs the OrderCreate permission on the caller's context.
            if (acceptableReservation is not null)
            {
                if (!request.OverrideReservation)
                    throw new DomainException(
                        "Bu masada {0}'de rezervasyon \"{1}\" var. Adisyonu rezervasyon sahibi için ya da OverrideReservation=true ile (RestaurantUse yetkisiyle) açın.",
                        acceptableReservation.ReservedFor.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                        acceptableReservation.CustomerName);
                context.Require(Permission.OrderCreate);
            }

            // Loaded without tracking because the area is only read here, for its service charge
            // percent and time-charge profile.
            area = await db.Areas.AsNoTracking().FirstOrDefaultAsync(a => a.Id == table.AreaId, ct);
        }

        // Cari resolve: müşteri + adisyonda görünecek ad.
        var (customer, customerName) = await ResolveDeliveryTargetAsync(
            request.CustomerId, request.DeliveryAddress, request.CustomerAddressId, ct);

        // The order number is taken per business date, not per calendar date.
        var dateKey = await NextOrderNoForDateAsync(businessDate, ct);
        // A service charge is passed only for dine-in orders; for other types it is null, since
        // area stays null.
        var order = Order.Open(new OrderOpenSpec(
            dateKey, businessDate, type,
            table?.Id, table?.Name, request.GuestCount, customer?.Id, customer?.Name,
            customerName, request.ChannelName, request.ExternalReference, request.Note,
            type == OrderType.DineIn ? restaurant.ServiceChargeFor(area?.ServiceChargePercent) : null,
            restaurant.CurrencyCode), context);
        if (!string.IsNullOrWhiteSpace(request.CustomerLabelName))
        {
            order.SetCustomerLabelName(request.CustomerLabelName!, context);
        }
        db.Orders.Add(order);

        if (table is not null)
        {
            TableOperations.Seat(order, table, context.Now);
            // Alan 'otomatik başlat' açıksa ve masa için saat ücreti profili varsa süreyi şimdi başlat.
            // Saat ücreti modülü kapalıysa atlanır.
            var charge = area?.TimeChargeFor(table);
            // A DomainException from starting the timer is logged and swallowed, so a failed
            // auto-start never stops the order from opening.
            if (charge is { AutoStart: true } && await TableRentFeature.EnabledAsync(db, ct))
            {
                try { await StartRentTimerAsync(order, charge, context, ct); }
                catch (DomainException d)
                {
                    logger.LogWarning(
                        "Otomatik ödeme oturumu açılamadı. alan={Area} neden={Code}",
                        area?.Name, d.Code);
                }
            }
        }

        IReadOnlyList<OrderLine> reservationLines;
        bool reservationApplied;
        if (reservationId is Guid rid && table is not null)
        {
            (reservationLines, reservationApplied) = await TransferPreOrderAsync(rid, order, context, ct);
        }
        else
        {
            reservationLines = Array.Empty<OrderLine>();
            reservationApplied = false;
        }

        if (request.Lines is { Count: > 0 })
            await AddRequestedLinesAsync(order, request.Lines, context, ct);

        var sentToKitchen = request.SendToKitchen
            ? order.SendToKitchen(context)
            : Array.Empty<OrderLine>();

        // If reservation lines were applied, their tickets come first and the lines just sent
        // follow, so one Opened event carries both.
        IReadOnlyList<KitchenTicketEvent> openedForTable = reservationApplied && reservationLines.Count > 0
            ? KitchenTickets(order, reservationLines).Concat(KitchenTickets(order, sentToKitchen)).ToList()
            : KitchenTickets(order, sentToKitchen);

        await PublishOrderChangedAsync(order, OrderChangeKinds.Opened, context, table, openedForTable, ct);

        // Müşteri bağlı adisyon → son ziyaret tarihi.
        if (customer is not null && type is OrderType.TakeAway or OrderType.Delivery)
        {
            await NotifyMissedCallerForCustomerAsync(customer.Id, context.Now, context.UserId, ct);
        }

        return Mapping.ToDto(order);
    }

    /// <summary>
    /// Builds the payment result after a fiscal job, carrying that job's error code and message.
    /// </summary>
    private async Task<PaymentResponse> PaymentResponseAfterFiscalAsync(
        Guid orderId, Guid paymentId, FiscalJobResult result)
    {
        // Detaching every tracked entity makes the next load read the order and payments again
        // instead of reusing instances already held by this context.
        db.ChangeTracker.Clear();
        var order = await LoadOrderAsync(orderId, CancellationToken.None, false);
        // First throws if the payment is not on the reloaded order.
        var payment = order.Payments.First(p => p.Id == paymentId);
        return new PaymentResponse(Mapping.ToDto(order), Mapping.ToDto(payment),
            result.ErrorCode, result.ErrorMessage, null, decimal.Zero, decimal.Zero);
    }
}
