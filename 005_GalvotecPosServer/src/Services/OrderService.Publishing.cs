using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Reservations;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Siparişe bağlı rezervasyon ön-ödemelerinden hesaba düşülecek bekleyen tutar.
    /// İş kuralı tam olarak <see cref="Galvotec.Pos.Contracts.Floor.DepositMath.PendingOnBill"/>.</summary>
    public async Task<decimal> DepositPendingAsync(Guid orderId, decimal balance, CancellationToken ct)
    {
        // A zero or negative balance returns zero without querying deposits.
        if (balance <= decimal.Zero) return decimal.Zero; // hesabı kapanmış, üstüne bir şey kalmadı
        var deposits = await db.ReservationPreOrders.AsNoTracking()
            .Where(p => p.TransferredOrderId == orderId && p.DepositAmount > 0)
            .ToListAsync(ct);
        return Galvotec.Pos.Contracts.Floor.DepositMath.PendingOnBill(deposits.Sum(p => p.DepositRemaining), balance);
    }

    /// <summary>Sipariş değişikliğini yayınlar; masa verildiyse masa durumunu tazeler,
    /// mutfak fişlerini gönderir ve yazdırma işlerini arka planda başlatır.</summary>
    private async Task PublishOrderChangedAsync(Order order, string kind, OpContext ctx,
        Table? table, IReadOnlyList<KitchenTicketEvent>? tickets, CancellationToken ct)
    {
        await events.OrderChanged(new OrderChangedEvent(
            order.Id, order.OrderNo, order.TableId, order.Type, order.Status,
            order.TotalAmount, order.PaidAmount, kind, ctx.Now, ctx.DeviceId));
        if (table is not null) await PublishTableChangedAsync(table, ct, order);
        // Without tickets there is no kitchen, cup-label or delivery printing. Only the order and
        // table updates go out.
        if (tickets is null) return;
        foreach (var ticket in tickets)
        {
            await events.KitchenTicket(ticket);
            // Each ticket is broadcast first, then its print runs through TryPrintAsync.
            await TryPrintAsync(() => printer.PrintKitchenTicketAsync(ticket, ct));
        }
        var labelLines = CupLabelService.NewLineIds(tickets);
        if (labelLines is not null && labelLines.Count > 0)
            await TryPrintAsync(() => printer.PrintCupLabelsAsync(order.Id, labelLines, ct));
        // A slip prints only for delivery orders that carry a New ticket, so changes to an
        // existing order don't print it again.
        if (order.Type == OrderType.Delivery && tickets.Any(t => t.Kind == KitchenTicketKind.New))
            await TryPrintAsync(() => PrintDeliverySlipAsync(order, ct));
    }

    /// <summary>Prints the delivery slip of the order once, through the printer's once-only path.</summary>
    private async Task PrintDeliverySlipAsync(Order order, CancellationToken ct)
    {
        var phone = order.CustomerId is { } customerId
            ? await db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => c.Phone).FirstOrDefaultAsync(ct)
            : null;
        var ticket = DeliveryTicketFactory.FromPhoneOrder(order, phone, printer.PhoneTicketShowsNumber);
        await printer.PrintDeliveryTicketOnceAsync(order.Id, order.OrderNo, ticket, ct, order.TotalAmount);
    }

    /// <summary>Masa üstü + masalar listesi gerçek zamanda tazelensin diye.
    /// Sipariş bilgisi yalnızca masanın güncel siparişi ise gönderilir.</summary>
    private async Task PublishTableChangedAsync(Table table, CancellationToken ct, Order? order = null)
    {
        var reservation = await reservations.LockedForTableAsync(table.Id, ct);
        var settings = await reservations.GetSettingsAsync(ct);
        var graceMinutes = settings.NoShowGraceMinutes;
        // With no order passed, this compares the table's current order id against null, so the
        // order fields below stay null either way. Order details go out only for the table's
        // current order.
        var current = table.CurrentOrderId == order?.Id;
        // The pre-order lookup runs only when the table has a locked reservation.
        var hasPreOrder = reservation is not null && await reservations.HasPreOrderAsync(reservation.Id, ct);
        await events.TableStatusChanged(ReservationService.TableEvent(
            table, reservation,
            current ? order?.OrderNo : null,
            current ? order?.TotalAmount : null,
            current ? order?.WaiterName : null,
            current ? order?.GuestCount : null,
            clock.Now, graceMinutes, hasPreOrder,
            current && order is not null && order.IsAwaitingFiscalReceipt,
            current && order is not null ? Mapping.TableTimeCharge(order.Lines) : null));
    }
}
