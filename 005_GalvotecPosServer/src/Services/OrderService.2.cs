using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Customers;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Common.Phone;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Server.Configuration;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;

using Permission = Galvotec.Pos.Core.Security.Permission;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>Deneme lisansında garson/POS ekranı (ödeme, kapatma) açık hesapları settle edebilsin mi.</summary>
    private bool IsTrialSettlement => license.Current?.IsTrial == true && license.Current?.Capabilities is { CanSettleOpenOrders: true };

    // ─────────────────────────── aksiyonlar ───────────────────────────

    public Task<OrderDto> UpdateInfoAsync(Guid id, UpdateOrderInfoRequest request, CancellationToken ct)
        => MutateAsync(id, "order.update-info", aua.ezu.gU(), (order, ctx) =>
        {
            // A null guest count or null note means "leave unchanged", so a request can update
            // either field alone.
            if (request.GuestCount.HasValue) order.SetGuestCount(request.GuestCount.Value, ctx);
            if (request.Note != null) order.SetNote(request.Note, ctx);
            return Task.FromResult<IReadOnlyList<Contracts.Realtime.KitchenTicketEvent>>(KitchenService.NoTickets);
        }, ct: ct);

    public async Task<OrderDto> SetCustomerAsync(Guid id, SetCustomerRequest request, CancellationToken ct)
    {
        var dto = await MutateAsync(id, "order.customer.set", aua.ezu.gU(), (order, ctx) =>
        {
            order.SetCustomer(request.CustomerId, request.AddressId, request.DeliveryAddress, ctx);
            return Task.FromResult<IReadOnlyList<Contracts.Realtime.KitchenTicketEvent>>(KitchenService.NoTickets);
        }, ct: ct);
        // Touching the customer only happens after the mutation has been saved, and only for
        // delivery-open or scheduled orders; other order types skip it even when a customer is
        // set.
        if (dto.CustomerId is { } customerId && dto.Type is OrderType.DeliveryOpen or OrderType.Scheduled)
            await TouchCustomerAsync(customerId, DateTimeOffset.UtcNow, null, ct);
        return dto;
    }

    public Task<OrderDto> ChangeWaiterAsync(Guid id, ChangeWaiterRequest request, CancellationToken ct)
        => MutateAsync(id, "order.waiter.change", aua.ezu.gU(), (order, ctx) =>
        {
            order.ChangeWaiter(request.WaiterUserId, request.WaiterName, ctx);
            return Task.FromResult<IReadOnlyList<Contracts.Realtime.KitchenTicketEvent>>(KitchenService.NoTickets);
        }, ct: ct);

    public Task<OrderDto> MoveAsync(Guid id, MoveOrderRequest request, CancellationToken ct)
        => MutateAsync(id, "order.move", aua.ezu.gv(), async (order, ctx) =>
        {
            Security.UndocumentedIssuance.CheckBound(ctx, id, request.Documented);
            Security.UndocumentedIssuance.Guard(ctx, "order.move", id, Security.AuditSubject(order.OrderNo));

            var fromNo = order.TableNo;
            var fromName = order.TableName;
            var transfer = new OrderEvent(Security.SeqOf(order),
                OrderEventKinds.Move, ctx.Now,
                Security.DocumentById(ctx, aua.ezu.HI(), Permission.OrderMove),
                ctx.Operator?.UserId,
                order.ActorName,
                request.Reason ?? order.TableName,
                new Dictionary<string, string>
                {
                    ["fromTableNo"] = fromNo?.ToString() ?? "",
                    ["fromTableName"] = fromName ?? "",
                    ["toTableNo"] = request.ToTableNo.ToString(),
                });

            // A move to the table the order already sits on is rejected. This check comes after
            // the move event is built but before the event is added, so a rejected move never
            // records an event.
            if (order.TableNo == request.ToTableNo)
                throw new DomainException(aua.ezu.HJ());
            order.ApproveTransferBilling(
                Security.DocumentById(ctx, aua.ezu.HI(), Permission.OrderMove),
                transfer.Guids["approvalDocId"],
                Security.AuditSubject(order.OrderNo), ctx, request.WindowAdult, request.WindowChild, request.WindowService);
            order.Events.Add(transfer);

            var from = await LoadTableAsync(order.TableNo, ct);
            var to = await db.Tables.FirstOrDefaultAsync(t => t.No == request.ToTableNo, ct)
                     ?? throw new DomainException(aua.ezu.HK());
            if (to.Status != TableStatus.Vacant)
                throw new DomainException(aua.ezu.HL(), ctx.Canonical("OrderMove_AcikMasaBirlestir"));

            if (from != null)
            {
                // The source table's row version must match the client's MutationRev. If the table
                // changed since the client last read it, the move is refused instead of
                // overwriting that change.
                if (((IConcurrencyStamped)from).RowVersion != request.MutationRev)
                    throw new DomainException(aua.ezu.HM(), ctx.Canonical("OrderMove_MasaDegistiBirlestir"));
                order.MoveTo(to, ctx);
            }
            else
            {
                // When the order has no current table, only a temporary order may be attached, and
                // the target must also be available, not just vacant.
                if (order.Status != OrderStatus.Temporary)
                    throw new DomainException(aua.ezu.HN());
                if (!to.IsAvailable)
                    throw new DomainException(aua.ezu.HO());
                order.AttachToTable(to, ctx);
            }

            // The old table is treated as detached only if the order no longer points at it. The
            // split transfer runs only when that table ended up vacant after the move.
            var detached = from != order.Table ? from : null;
            if (detached is { Status: TableStatus.Vacant })
                await TransferSplitToTableAsync(order, detached, ctx.Now, ct);

            // A move produces no kitchen tickets.
            return [];
        }, ct: ct);

    public Task<OrderDto> MergeAsync(Guid id, MergeOrderRequest request, CancellationToken ct)
        => MutateAsync(id, "order.merge", aua.ezu.gw(), (order, ctx) =>
        {
            // A merge is refused once the order's business day has been closed. This is checked
            // before any event is added, so a closed day leaves the order untouched.
            if (!Security.OperationalDayClosureGuard.TryRequireOpenDay(db, order.BusinessDate, out var closed))
                throw new DomainException(Security.OperationalDayClosureGuard.Message(closed!, aua.ezu.HP()));
            Security.UndocumentedIssuance.CheckBound(ctx, id, request.Documented);
            Security.UndocumentedIssuance.Guard(ctx, "order.merge", id, Security.AuditSubject(order.OrderNo));
            var enriched = Security.NfcService.Enrich($"{aua.ezu.HQ()}:{order.TableNo}", id.ToString(), ctx.Now);
            order.AddEvent(OrderEventKinds.Merge, ctx.Now, Security.DocumentById(ctx, aua.ezu.HI(), Permission.OrderMerge),
                ctx.Operator?.UserId, ctx.Approver?.DisplayName, request.Reason ?? aua.ezu.HR(), enriched);
            // The retired salt is computed before MergeFrom and stored in the MergeFrom event. The
            // same value is then passed to ReleaseRetiredDevice, so the event and the release must
            // stay in this order and share it.
            var retiredSalt = MergeRetiredSalt(order, request.OtherOrderId, ctx.Now);
            int redirect = order.MergeFrom(
                ((IConcurrencyStamped)order).RowVersion, request.OtherOrderId,
                eventCtx => new OrderEvent(Security.SeqOf(order), OrderEventKinds.MergeFrom, ctx.Now,
                    Security.DocumentById(ctx, aua.ezu.HI(), Permission.OrderMerge),
                    ctx.Operator?.UserId, null, eventCtx, new Dictionary<string, string>
                    {
                        ["retiredSalt"] = retiredSalt,
                        ["masterDeviceId"] = ctx.Device?.DevId,
                        ["masterCounter"] = order.DeviceCounter.ToString(),
                    }));
            return ReleaseRetiredDevice(request.OtherOrderId, retiredSalt, redirect, ctx);
        }, ct: ct);

    public async Task<OrderDto> SplitToOrderAsync(
        Guid id, SplitToOrderRequest request, CancellationToken ct)
        => (await SplitToOrderCoreAsync(id, request, ct)).Dto;

    /// <summary>
    /// The fiscal link counts as closed only for orders that are not bound to a fiscal device.
    /// Bound orders are unaffected by the license flag.
    /// </summary>
    private bool IsFiscalLinkClosedFor(Order order)
        => license.FiscalLinkClosed && !order.IsBoundToFiscalDevice;

    private static void VoidUnfiscalizedCardPayments(Order order, string reason, OpContext ctx)
    {
        // ToList snapshots the payments first, because voiding changes ActivePayments while it is
        // being enumerated. Only card-authorized payments with no fiscal receipt number are
        // voided.
        foreach (var payment in order.ActivePayments.Where(p => p.IsCardAuthorized && p.FiscalReceiptNo == null).ToList())
            order.VoidPayment(payment.Id, aua.ezu.gY() + reason + aua.ezu.cm(), ctx, false);
    }

    public Task<OrderDto> SetFiscalDocumentAsync(Guid id, FiscalDocumentRequest request, CancellationToken ct)
        => MutateAsync(id, aua.ezu.gy(), aua.ezu.gU(), (order, ctx) =>
        {
            ApplyFiscalDocument(order, request, ctx);
            return Task.FromResult<IReadOnlyList<Contracts.Realtime.KitchenTicketEvent>>(KitchenService.NoTickets);
        }, ct: ct);

    private void ApplyFiscalDocument(Order order, FiscalDocumentRequest request, OpContext ctx)
    {
        // An empty or null tax id skips validation. Only a non-empty value must pass the fiscal
        // check.
        if (request.BuyerTaxId is { Length: > 0 } taxId && !fiscal.IsValidTaxId(taxId))
            throw new DomainException(aua.ezu.gZ());
        order.SetFiscalDocument(request.DocumentType, request.BuyerTaxId, request.BuyerName,
            request.BuyerTaxOffice, request.BuyerAddress, request.BuyerEmail, ctx);
        // Any non-receipt document gets a warning, not an error, when neither e-invoicing nor the
        // device can issue e-documents. The document type is still saved.
        if (request.DocumentType != FiscalDocumentType.Receipt && !eInvoice.IsConfigured && !fiscal.DeviceIssuesEDocuments)
            order.SetDocumentWarning(aua.ezu.gz());
    }

    public async Task<OrderDto> PrintBillAsync(Guid id, CancellationToken ct)
    {
        var ctx = await ctxFactory.CreateAsync(aua.ezu.aDD(), allowUnauthenticated: false, ct);
        ctx.Require(Permission.OrderBill);
        // The order is loaded without tracking, so nothing in it is saved here. The only write is
        // the security event below.
        var order = await LoadAsync(id, ct, tracking: false);
        var dto = Mapping.ToDto(order);
        bool reprintApproved = ctx.Approver?.Permissions.Contains(Permission.OrderReprint) ?? false;
        // A positive wait means the bill was printed too recently. An approver holding the reprint
        // permission is passed to the throttle, which may shorten or lift the wait.
        int wait = printThrottle.TryAcquire(id, ctx.Now, reprintApproved);
        if (wait > 0)
            throw new DomainException(aua.ezu.tP(), wait);
        // The audit event is saved before the throttle is marked and before printing. A failed
        // print therefore still leaves an audit record and counts against the throttle.
        db.AddSecurityEvent(reprintApproved ? aua.ezu.aDd() : aua.ezu.aDD(), aua.ezu.Fg(),
            id.ToString(), new { dto.OrderNo });
        await db.SaveChangesAsync(ct);
        printThrottle.Mark(id, ctx.Now, BillPrintThrottle.Fingerprint(dto), true);
        var deposit = await ResolveBillDepositAsync(id, dto.Balance, ct);
        // The print goes through TryPrintAsync, and the DTO is returned whether or not the printer
        // call succeeds.
        await TryPrintAsync(() => printGateway.PrintBillAsync(dto, deposit, ct));
        return dto;
    }

    /// <summary>
    /// The business date is formatted as midnight of that day using a fixed culture, so the message
    /// text does not depend on the server's locale.
    /// </summary>
    internal static DomainException BusinessDayClosedError(Order order)
        => DomainException.WithMessage(aua.ezu.Hc(),
            string.Format(CultureInfo.GetCultureInfo(aua.ezu.fq()), aua.ezu.HD(),
                order.OrderNo,
                order.BusinessDate.ToDateTime(TimeOnly.MinValue),
                order.FiscalSaleKey != null ? aua.ezu.HE() : aua.ezu.Hd()));
}
