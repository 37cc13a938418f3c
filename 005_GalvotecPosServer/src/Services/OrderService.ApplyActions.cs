/*
 * Applies individual actions to an order that is already loaded: assigning a customer, changing
 * the waiter, moving it to another table, merging another order into it, moving lines and
 * resolving a fiscal recovery. Each handler gathers what it needs from db or helper services, then
 * hands the change to Order or TableOperations together with the OpContext. Extra tables and
 * orders that a handler also alters are added to touchedTables and touchedOrders. The handlers
 * return null or NoKitchenTicket instead of kitchen ticket events, and ResolveFiscalRecoveryAsync
 * runs its handler through MutateAsync.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyAssignCustomerAsync(
        Order order, SetCustomerRequest request, OpContext ctx, CancellationToken ct)
    {
        // When no customer is resolved, a null id and name go to SetCustomer together with the
        // snapshot address.
        var (customer, snapshotAddress) = await ResolveDeliveryTargetAsync(
            request.CustomerId, request.DeliveryAddress, request.CustomerAddressId, ct);
        order.SetCustomer(customer?.Id, customer?.Name, snapshotAddress, ctx);
        return null;
    }

    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyChangeWaiterAsync(
        Order order, ChangeWaiterRequest request, OpContext ctx, CancellationToken ct)
    {
        // Only an active user qualifies, and an unknown or inactive id throws NotFoundException.
        // The user is read without tracking because only its Id and Name are copied onto the
        // order.
        var waiter = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.WaiterUserId && u.IsActive, ct)
            ?? throw new NotFoundException(OrdersResources.WaiterNotFoundFmt, request.WaiterUserId);
        order.ChangeWaiter(waiter.Id, waiter.Name, ctx);
        return null;
    }

    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyMoveAsync(
        Order order, MoveOrderRequest request, OpContext ctx, CancellationToken ct)
    {
        Table? siparisTablosu = null;
        // An order without a TableId is moved with a null source table.
        if (order.TableId is { } sid)
            siparisTablosu = await db.Tables.FirstOrDefaultAsync(t => t.Id == sid, ct);

        // The target table must exist and be active, or NotFoundException is thrown.
        var hedefTablosu = await db.Tables.FirstOrDefaultAsync(t => t.Id == request.TargetTableId && t.IsActive, ct)
            ?? throw new NotFoundException(OrdersResources.TableNotFoundFmt, request.TargetTableId);

        // Rezervasyon koruması — hedef masada kilitli rezervasyon varsa blokla;
        // override parametresiyle aşılabilir.
        var lockedRes = await reservations.LockedForTableAsync(hedefTablosu.Id, ct);
        // Without the override flag, a locked reservation blocks the move, and the message gives
        // the reserved time in local short format along with the customer name.
        if (lockedRes is not null && request.OverrideReservation == false)
        {
            var saat = lockedRes.ReservedFor.ToLocalTime().ToString("g");
            throw new DomainException(OrdersResources.TableIsReservedFmt, saat, lockedRes.CustomerName);
        }

        // Bypass yetki ister.
        if (lockedRes is not null && request.OverrideReservation)
            ctx.Require(Permission.OrderTransfer);

        // Domain FSM + sipariş taşıma
        TableOperations.Move(order, siparisTablosu, hedefTablosu, ctx);

        // Move changes both tables as well as the order, so both are recorded.
        if (siparisTablosu is not null) touchedTables.Add(siparisTablosu);
        if (hedefTablosu is not null) touchedTables.Add(hedefTablosu);

        return null;
    }

    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyMergeAsync(
        Order hedef, MergeOrderRequest request, OpContext ctx, CancellationToken ct)
    {
        // The source order is loaded here, while the target order arrives already loaded from the
        // caller.
        var kaynak = await LoadOrderAsync(request.SourceOrderId, ct, true);

        Table? source = null;
        if (kaynak.TableId is { } sid)
            source = await db.Tables.FirstOrDefaultAsync(t => t.Id == sid, ct);

        TableOperations.Merge(hedef, kaynak, source, ctx);


        // Merge also changes the source order and its table, so both are recorded.
        touchedOrders.Add(kaynak);
        if (source is not null) touchedTables.Add(source);

        return null;
    }

    /// <summary>
    /// Both orders come from the caller, so no database work is done and the task is returned
    /// synchronously.
    /// </summary>
    private static Task<IReadOnlyList<KitchenTicketEvent>> ApplyMoveLines(
        Order order, Order target, List<LineSelection> selections, OpContext ctx)
    {
        order.MoveLinesTo(target, selections, ctx);
        return NoKitchenTicket;
    }

    /// <summary>
    /// Declares the partial method; its body is defined further down.
    /// </summary>
    private partial Task<IReadOnlyList<KitchenTicketEvent>?> ApplyResolveFiscalRecoveryAsync(
        Order order, ResolveFiscalRecoveryRequest request, OpContext ctx);

    /// <summary>Closes the order's fiscal recovery by hand (see <see cref="ApplyResolveFiscalRecoveryAsync"/>).</summary>
    public Task<OrderDto> ResolveFiscalRecoveryAsync(Guid id, ResolveFiscalRecoveryRequest request, CancellationToken ct)
        => MutateAsync(id, "order.fiscal-recovery.resolve", aua.ezu.gU(),
            (order, ctx) => ApplyResolveFiscalRecoveryAsync(order, request, ctx), ct: ct);

    /// <summary>
    /// A card refunded or a cancel recorded on the device leaves the sale without a receipt, so the
    /// card payments that have none are voided; a dismissal only lifts the recovery lock. The note
    /// (with the receipt number, when given) is kept on the order.
    /// </summary>
    private partial Task<IReadOnlyList<KitchenTicketEvent>?> ApplyResolveFiscalRecoveryAsync(
        Order order, ResolveFiscalRecoveryRequest request, OpContext ctx)
    {
        // RefundPayment is required for every action, a dismissal included.
        ctx.Require(Permission.RefundPayment);
        // With Note "Refunded" and ReceiptNo "123", the note becomes "Refunded (123)", while a
        // null or empty ReceiptNo leaves Note as it is.
        var note = request.ReceiptNo is { Length: > 0 } receiptNo ? $"{request.Note} ({receiptNo})" : request.Note;
        if (request.Action != FiscalRecoveryAction.Dismissed)
            VoidUnfiscalizedCardPayments(order, note, ctx);
        // Voiding runs first, so the same note reaches both the voided payments and the cleared
        // recovery.
        order.ClearFiscalRecovery(note, ctx);
        return NoKitchenTicket;
    }
}
