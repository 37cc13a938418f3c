/*
 * Cancels a completed fiscal sale against an order in a single pass. It works out which payments
 * the cancelled receipt covers and records a FiscalCancellation row. It then voids those payments
 * on the order, undoes on-account charges and deposit applications, refunds register cash,
 * re-occupies the table and adds a security event. These changes share one db context and are
 * written by one SaveChangesAsync, so any DomainException thrown earlier skips that save. Loyalty
 * reversal and the order-changed broadcast run only after the save.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Fiscal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PosOrder = Galvotec.Pos.Core.Orders.Order;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Fiscal receipt cancellation of a sale. When the cancelled receipt covers the whole order, the order is
    /// reopened and its active payments are voided; otherwise only the payments of that fiscal document are cancelled.
    /// Customer account charges are reversed, cash that entered a still open register session is refunded
    /// through the open session, the table is occupied again if free, and the cancellation is audited.
    /// </summary>
    internal async Task<CancellationOutcome> CancelFiscalSaleAsync(PosOrder order, FiscalCancelSource source, string? saleKey, bool proofMatched, bool withoutReceipt, string reason,
        IReadOnlyList<FiscalSalePayment>? reversals, FiscalSaleInfo? verified, Galvotec.Pos.Core.Security.OpContext ctx,
        string? loyaltyManagerPin, CancellationToken ct)
    {
        this.contexts.SetOperation(withoutReceipt ? "NonReceiptedSaleCancel" : "FiscalSaleCancel");
        // Callers must pass non-null reversals and saleKey; both are dereferenced with the
        // null-forgiving operator throughout.
        var reversalDtos = reversals!.Select(ToReversalDto).ToList();
        // A null plan means no fiscal document on the order matches saleKey, and the cancellation
        // is refused before anything is tracked.
        var plan = ResolveFiscalCancelTarget(order, null, saleKey!)
            ?? throw new DomainException("Completed fiscal receipt cancellation is inconsistent with the system record ({0}).", "same amount");
        // Snapshot taken before the order is changed, so the customer, deposit and cash steps
        // below still see the payments as they were before voiding.
        var activePayments = plan.Payments.ToList();
        FiscalCancellation cancellation;
        // The partial-cancel overload receives the covered payments explicitly. The whole-order
        // overload does not. With no verification info the state is stored as "Unverified".
        if (!plan.WholeOrder)
        {
            cancellation = new FiscalCancellation(order, saleKey!, activePayments, reason, ctx.UserId, ctx.UserName, ctx.Approver?.UserId, ctx.Approver?.UserName, proofMatched, withoutReceipt,
                JsonSerializer.Serialize(reversalDtos, PosJson.Options), verified?.State.ToString() ?? "Unverified", source, ctx.Now);
        }
        else
        {
            cancellation = new FiscalCancellation(order, saleKey!, reason, ctx.UserId, ctx.UserName, ctx.Approver?.UserId, ctx.Approver?.UserName, proofMatched, withoutReceipt,
                JsonSerializer.Serialize(reversalDtos, PosJson.Options), verified?.State.ToString() ?? "Unverified", source, ctx.Now);
        }
        this.db.FiscalCancellations.Add(cancellation);
        // On-account payments are counted with cash here, so both can contribute to the register
        // refund.
        var cancelCash = activePayments.Where(p => p.Type is PaymentType.Cash or PaymentType.OnAccount).ToList();
        // Only cash that entered a still open register session is refunded from the register.
        var sessionIds = cancelCash.Where(p => p.CashRegisterSessionId is not null).Select(p => p.CashRegisterSessionId!.Value).Distinct().ToList();
        // Example: 30 cash taken in open session A and 20 cash in closed session B gives openIds =
        // [A], so cashRevenue below is 30.
        var openIds = await this.db.CashRegisterSessions.AsNoTracking()
            .Where(x => sessionIds.Contains(x.Id) && x.Status == CashSessionStatus.Open)
            .Select(x => x.Id).ToListAsync(ct);
        var cashRevenue = cancelCash.Where(p => openIds.Contains(p.CashRegisterSessionId!.Value)).Sum(p => p.Amount);
        // Captured before voiding because loyalty reversal runs only after the save.
        var customerPayments = activePayments.Where(p => p.CustomerId.HasValue).Select(p => (p.Id, p.Amount)).ToList();
        var hasRefund = false;
        if (plan.WholeOrder)
        {
            order.ReopenForFiscalCancel("Cancelled with fiscal receipt cancellation: " + reason, ctx);
            // ToList copies the active payments first, since VoidPayment changes which payments
            // are active while the loop runs.
            foreach (var payment in order.ActivePayments.ToList())
            {
                // hasRefund becomes true if any single payment's reversal reports a refund.
                var (items, paymentHasRefund) = DescribePaymentReversal(payment, reversals!);
                hasRefund |= paymentHasRefund;
                var voidReason = "sale of fiscal receipt cancellation: " + reason + items;
                // Void reasons are cut to their first 200 characters; a 230-character text keeps
                // characters 0 to 199.
                order.VoidPayment(payment.Id, voidReason.Length > 200 ? voidReason[..200] : voidReason, ctx, true);
            }
        }
        else
        {
            // The callback builds the void reason for each payment the order cancels under this
            // fiscal document, with the same 200-character limit.
            order.CancelFiscalDocument(saleKey!, "Cancelled with fiscal receipt cancellation: " + reason, p =>
            {
                var (items, paymentHasRefund) = DescribePaymentReversal(p, reversals!);
                hasRefund |= paymentHasRefund;
                var voidReason = "sale of fiscal receipt cancellation: " + reason + items;
                return voidReason.Length > 200 ? voidReason[..200] : voidReason;
            }, ctx);
        }
        foreach (var payment in activePayments)
        {
            if (payment is { Type: PaymentType.OnAccount, CustomerId: { } cid })
            {
                // If the customer is not found, the charge reversal is skipped without an error.
                var customer = await this.db.Customers.FirstOrDefaultAsync(x => x.Id == cid, ct);
                customer?.ReverseCharge(payment.Amount);
            }
            await this.ReverseDepositApplicationAsync(order, payment, ctx, ct);
        }
        if (cashRevenue > 0)
        {
            // The refund goes through the session open for the current device, which need not be
            // the session that took the original cash. If no session is open, this throws before
            // the save.
            var open = await this.cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct) ?? throw new DomainException("Credit needs to be refunded to the cash register but there is no open cash register session.");
            // Reloaded with Movements included and tracked, so the new movement is saved with the
            // rest.
            var openWithMovements = await this.db.CashRegisterSessions.Include(x => x.Movements).FirstAsync(x => x.Id == open.Id, ct);
            openWithMovements.AddFiscalCancelRefundMovement(cashRevenue,
                $"#{order.OrderNo}",
                order.Id,
                ctx);
        }
        var tbl = order.TableId is { } ftid ? await this.db.Tables.FirstOrDefaultAsync(x => x.Id == ftid, ct) : null;
        // The table is only taken back when it is currently free; a table already holding another
        // order is left alone.
        if (tbl is not null && tbl.CurrentOrderId is null) tbl.Occupy(order.Id, ctx.Now);
        this.db.AddSecurityEvent("Order.FiscalCancel", "Order", order.Id.ToString(), new
        {
            order.OrderNo, saleKey, amount = cancellation.Amount, cash = cancellation.CashAmount, payments = cancellation.PaymentSummary,
            reason, proofMatched, withoutReceipt,
            source = source.ToString(), verified = cancellation.VerifiedStatus, officialState = verified?.RawStatus,
            cashRefund = cashRevenue,
            approverId = ctx.Approver?.UserId,
        });
        await this.db.SaveChangesAsync(ct);
        this.logger.LogWarning("FiscalCancel order {OrderNo} saleKey {SaleKey} amount {Amount}: {Payments} payments voided | reason {Reason} withoutReceipt {NoReceipt}",
            order.OrderNo, saleKey, cancellation.Amount, cancellation.PaymentSummary, reason, withoutReceipt);
        (var customerUsage, var pointsReversed) = await this.ReverseLoyaltyPaymentsAsync(order, customerPayments, reason, loyaltyManagerPin, ctx);
        // CancellationToken.None keeps the caller's token from stopping the broadcast once the
        // changes are committed.
        await this.PublishOrderChangedAsync(order, "FiscalCancelled", ctx, tbl, null, CancellationToken.None);
        return new CancellationOutcome(cancellation, hasRefund, customerUsage, pointsReversed);
    }
}
