/*
 * Implements the OrderService actions that change a single order. Most public methods hand
 * MutateAsync an action key, a second string and a lambda that changes the loaded order under an
 * OpContext and returns the kitchen tickets to emit: NoKitchenTicket, null or cancel tickets. Work
 * that depends on the saved result, such as handling a delivery customer, runs after MutateAsync
 * returns. PrintBillAsync does not use MutateAsync: it checks the TakePayment permission,
 * throttles prints, records a security event and saves before printing. Helpers validate fiscal
 * document data, void card payments that lack a fiscal receipt and build the closed-business-day
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;

using Permission = Galvotec.Pos.Contracts.Permission;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Deneme lisansında garson/POS ekranı (ödeme, kapatma) açık hesapları settle edebilsin mi.</summary>
    private bool IsTrialSettlement => license.Current?.IsTrial == true && license.Current?.Capabilities is { CanSettleOpenOrders: true };

    // ─────────────────────────── aksiyonlar ───────────────────────────

    public Task<OrderDto> UpdateInfoAsync(Guid id, UpdateOrderInfoRequest request, CancellationToken ct)
        => MutateAsync(id, "order.update-info", aua.ezu.gU(), (order, ctx) =>
        {
            // Only fields present in the request change the order. A null GuestCount or Note keeps
            // the current value, while an empty note string is not null and is still applied.
            if (request.GuestCount.HasValue) order.SetGuestCount(request.GuestCount.Value, ctx);
            if (request.Note != null) order.SetNote(request.Note, ctx);
            return NoKitchenTicket;
        }, ct: ct);

    public async Task<OrderDto> SetCustomerAsync(Guid id, SetCustomerRequest request, CancellationToken ct)
    {
        var dto = await MutateAsync(id, "order.customer.set", aua.ezu.gU(),
            (order, ctx) => ApplyAssignCustomerAsync(order, request, ctx, ct), ct: ct);
        // Touching the customer only happens after the mutation has been saved, and only for
        // delivery orders; other order types skip it even when a customer is set.
        if (dto.CustomerId is { } customerId && dto.Type is OrderType.Delivery)
            await NotifyMissedCallerForCustomerAsync(customerId, DateTimeOffset.UtcNow, null, ct);
        return dto;
    }

    /// <summary>
    /// The change-waiter rules live in ApplyChangeWaiterAsync, which receives the caller's
    /// cancellation token along with the request.
    /// </summary>
    public Task<OrderDto> ChangeWaiterAsync(Guid id, ChangeWaiterRequest request, CancellationToken ct)
        => MutateAsync(id, "order.waiter.change", aua.ezu.gU(),
            (order, ctx) => ApplyChangeWaiterAsync(order, request, ctx, ct), ct: ct);

    // A move produces no kitchen tickets; the reservation lock and the table states are checked
    // by ApplyMoveAsync.
    public Task<OrderDto> MoveAsync(Guid id, MoveOrderRequest request, CancellationToken ct)
        => MutateAsync(id, "order.move", aua.ezu.gv(),
            (order, ctx) => ApplyMoveAsync(order, request, ctx, ct), ct: ct);

    public Task<OrderDto> MergeAsync(Guid id, MergeOrderRequest request, CancellationToken ct)
        => MutateAsync(id, "order.merge", aua.ezu.gw(), async (order, ctx) =>
        {
            // A merge is refused once the order's business day has been closed. This is checked
            // before anything changes, so a closed day leaves the order untouched.
            if (await IsRecordedPastDayAsync(order.BusinessDate, ct))
                throw BusinessDayClosedError(order);
            return await ApplyMergeAsync(order, request, ctx, ct);
        }, ct: ct);

    /// <summary>Voids one active payment; a deposit it applied goes back to its pre-order.</summary>
    public Task<OrderDto> VoidPaymentAsync(Guid id, Guid paymentId, VoidPaymentRequest request, CancellationToken ct)
        => MutateAsync(id, "order.payment.void", aua.ezu.gU(), async (order, ctx) =>
        {
            // The payment is found before the void, so its type, customer and amount are available
            // for the reversals below. An id not among the active payments raises
            // NotFoundException and nothing is changed.
            var payment = order.ActivePayments.FirstOrDefault(p => p.Id == paymentId)
                ?? throw new NotFoundException(nameof(Payment), paymentId);
            order.VoidPayment(paymentId, request.Reason, ctx);
            // An on-account payment had been charged to the customer, so the charge is reversed.
            if (payment is { Type: PaymentType.OnAccount, CustomerId: { } cid })
                (await db.Customers.FirstOrDefaultAsync(c => c.Id == cid, ct))?.ReverseCharge(payment.Amount);
            // This runs for every voided payment, on-account ones included, after any customer
            // charge has been reversed.
            await ReverseDepositApplicationAsync(order, payment, ctx, ct);
            // A payment void returns no kitchen ticket list.
            return null;
        }, ct: ct);

    /// <summary>Cancels the order; the kitchen gets cancel tickets for the lines it was sent.</summary>
    public Task<OrderDto> CancelAsync(Guid id, CancelOrderRequest request, CancellationToken ct)
        => MutateAsync(id, "order.cancel", aua.ezu.gU(), (order, ctx) =>
        {
            // The active lines are read before Cancel is called, and CancelledKitchenTickets
            // builds the cancel tickets from these lines, not from the order's state after
            // cancellation.
            var lines = order.ActiveLines;
            order.Cancel(request.Reason, ctx);
            return Task.FromResult<IReadOnlyList<KitchenTicketEvent>>(CancelledKitchenTickets(order, lines));
        }, ct: ct);

    /// <summary>
    /// Public wrapper over the overload that takes the request first; only the Order part of that
    /// overload's result is returned.
    /// </summary>
    public async Task<OrderDto> SplitToOrderAsync(
        Guid id, SplitToOrderRequest request, CancellationToken ct)
        => (await SplitToOrderAsync(request, id, ct)).Order;

    /// <summary>
    /// This is true only when the license reports the fiscal link closed and the order is not bound
    /// to a fiscal device. An order already bound to a device never counts as closed here.
    /// </summary>
    private bool IsFiscalLinkClosedFor(Order order)
        => license.FiscalLinkClosed && !order.IsBoundToFiscalDevice;

    private static void VoidUnfiscalizedCardPayments(Order order, string reason, OpContext ctx)
    {
        // ToList collects the matching payments first, so voiding them does not change the
        // sequence being enumerated. Only card-authorized payments without a fiscal receipt number
        // are voided, each with the reason placed between two fixed strings.
        foreach (var payment in order.ActivePayments.Where(p => p.IsCardAuthorized && p.FiscalReceiptNo == null).ToList())
            order.VoidPayment(payment.Id, aua.ezu.gY() + reason + aua.ezu.cm(), ctx, false);
    }

    public Task<OrderDto> SetFiscalDocumentAsync(Guid id, FiscalDocumentRequest request, CancellationToken ct)
        => MutateAsync(id, aua.ezu.gy(), aua.ezu.gU(), (order, ctx) =>
        {
            ApplyFiscalDocument(order, request, ctx);
            return NoKitchenTicket;
        }, ct: ct);

    private void ApplyFiscalDocument(Order order, FiscalDocumentRequest request, OpContext ctx)
    {
        // The tax id is validated only when it is non-empty. A null or empty id skips the check
        // and is passed on as given.
        if (request.BuyerTaxId is { Length: > 0 } taxId && !fiscalGateway.IsValidTaxId(taxId))
            throw new DomainException(aua.ezu.gZ());
        order.SetFiscalDocument(request.DocumentType, request.BuyerTaxId, request.BuyerName,
            request.BuyerTaxOffice, request.BuyerAddress, request.BuyerEmail, ctx);
        // For any document type other than a receipt, a warning is attached when e-invoicing is
        // not configured and the device does not issue e-documents. The document itself is still
        // set.
        if (request.DocumentType != FiscalDocumentType.Receipt && !eInvoice.IsConfigured && !fiscalGateway.DeviceIssuesEDocuments)
            order.SetDocumentWarning(aua.ezu.gz());
    }

    public async Task<OrderDto> PrintBillAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(aua.ezu.aDD(), includeCompUsage: false, ct);
        ctx.Require(Permission.TakePayment);
        var order = await LoadOrderAsync(id, ct, false);
        var dto = Mapping.ToDto(order);
        // Reprint approval comes from the approver's permissions, not the caller's, and it is
        // false when there is no approver.
        bool reprintApproved = ctx.Approver?.Permissions.Contains(Permission.ReopenOrder) ?? false;
        // Any positive wait rejects the print; for example, a wait of 5 is passed as the argument
        // of the DomainException.
        int wait = billThrottle.TryAcquire(id, ctx.Now, reprintApproved);
        if (wait > 0)
            throw new DomainException(aua.ezu.tP(), wait);
        db.AddSecurityEvent(reprintApproved ? aua.ezu.aDd() : aua.ezu.aDD(), aua.ezu.Fg(),
            id.ToString(), new { dto.OrderNo });
        // The security event is saved before the print is attempted, and the throttle is marked
        // only after that save succeeds.
        await db.SaveChangesAsync(ct);
        billThrottle.Mark(id, ctx.Now, BillPrintThrottle.Fingerprint(dto), true);
        // Any pending deposit is looked up using the order's current balance and is handed to the
        // printer together with the bill.
        var deposit = await DepositPendingAsync(id, dto.Balance, ct);
        await TryPrintAsync(() => printer.PrintBillAsync(dto, deposit, ct));
        return dto;
    }

    /// <summary>
    /// The message is formatted with a fixed culture from the order number, the business date at
    /// midnight, and one of two fixed strings chosen by whether the order has a fiscal sale key.
    /// </summary>
    internal static DomainException BusinessDayClosedError(Order order)
        => DomainException.WithMessage(aua.ezu.Hc(),
            string.Format(CultureInfo.GetCultureInfo(aua.ezu.fq()), aua.ezu.HD(),
                order.OrderNo,
                order.BusinessDate.ToDateTime(TimeOnly.MinValue),
                order.FiscalSaleKey != null ? aua.ezu.HE() : aua.ezu.Hd()));
}
