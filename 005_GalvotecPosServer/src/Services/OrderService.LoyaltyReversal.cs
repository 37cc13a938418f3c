/*
 * Reverses loyalty-funded payments on an order by voiding their cloud charges, and falls back to
 * marking them refund-pending when a void cannot happen. It also records rejected order operations
 * before throwing, and reopens an order while reclaiming its table. Every path stages security
 * events on the shared db context and saves them.
 */
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Loyalty;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Integration.Loyalty;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Returns the summed amounts that were voided and that were left pending. For example, with
    /// payments of 30 and 20 where the first voids and the second has no matching transaction, the
    /// result is (30, 20).
    /// </summary>
    private async Task<(decimal Reversed, decimal Pending)> ReverseLoyaltyPaymentsAsync(
        Order order,
        IReadOnlyList<(Guid PaymentId, decimal Amount)> payments,
        string reason,
        string managerPin,
        OpContext ctx)
    {
        if (payments.Count == 0)
            return (0m, 0m);

        var ids = payments.Select(p => p.PaymentId).ToList();
        // Only transactions still in Paid status for this order and the given payment ids are
        // loaded, so payments already voided or refunded get no match and become pending.
        var transactions = await db.LoyaltyTransactions
            .Where(t => t.OrderId == order.Id
                && t.PaymentId != null
                && ids.Contains(t.PaymentId.Value)
                && t.Status == LoyaltyTransactionStatus.Paid)
            .ToListAsync(CancellationToken.None);

        // A loyalty client that is absent or not configured becomes null, which sends every
        // payment down the pending path.
        var client = loyalty is { IsConfigured: true } configured ? configured : null;
        var voidReason = "Payment reversal " + reason;
        // The combined reason is cut to 200 characters before it is sent with each void.
        if (voidReason.Length > 200)
            voidReason = voidReason.Substring(0, 200);

        decimal reversed = 0;
        decimal pending = 0;
        foreach (var (paymentId, amount) in payments)
        {
            var transaction = transactions.FirstOrDefault(t => t.PaymentId == paymentId);
            // The first failing check decides the error: a missing cloud id, then an unavailable
            // client, then a blank manager PIN.
            var error = transaction?.CloudTransactionId is null
                ? DomainErrors.CloudTransactionNotFound
                : client is null
                    ? DomainErrors.LoyaltyIntegrationUnavailable
                    : string.IsNullOrWhiteSpace(managerPin)
                        ? DomainErrors.LoyaltyManagerPinRequired
                        : null;
            if (error is null)
            {
                var cloudTransactionId = transaction!.CloudTransactionId!.Value;
                LoyaltyCallResult<CloudChargeResult> cloud;
                try
                {
                    cloud = await client!.VoidAsync(
                        cloudTransactionId,
                        voidReason,
                        ctx.Approver?.UserName ?? ctx.UserName,
                        managerPin.Trim(),
                        CancellationToken.None);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation becomes a network-error result, so one
                    // failing payment does not stop the loop.
                    cloud = LoyaltyCallResult<CloudChargeResult>.Network(ex.GetType().Name);
                }

                if (cloud.Success)
                {
                    // On a successful void, the transaction is set to Voided with zero amounts.
                    transaction.ApplyCloudResult(
                        cloudTransactionId,
                        LoyaltyTransactionStatus.Voided,
                        transaction.MemberDisplayName,
                        0m,
                        0,
                        null,
                        null,
                        ctx.Now);
                    reversed += amount;
                    db.AddSecurityEvent(
                        AuditActions.PaymentSystemReversed,
                        "order",
                        order.Id.ToString(),
                        new { order.OrderNo, amount, transactionId = transaction.Id });
                    continue;
                }
                // An error code from the cloud takes priority. Otherwise the result's network flag
                // chooses between the two generic codes.
                error = cloud.ErrorCode ?? (cloud.IsNetworkError
                    ? DomainErrors.LoyaltyNetworkError
                    : DomainErrors.LoyaltyVoidFailed);
            }

            // A payment with no matching transaction still counts as pending and is audited, but
            // nothing is marked.
            transaction?.MarkRefundPending(ctx.Now);
            pending += amount;
            db.AddSecurityEvent(
                AuditActions.PaymentSystemReversalPending,
                "order",
                order.Id.ToString(),
                new { order.OrderNo, amount, transactionId = transaction?.Id, error });
            logger.LogWarning(DomainErrors.LoyaltyPaymentReversalPending, order.OrderNo, amount, error);
        }

        // All staged changes and audit events are saved in one call, without the caller's token.
        await db.SaveChangesAsync(CancellationToken.None);
        return (reversed, pending);
    }

    private async Task AuditAndThrowAsync(Order order, DomainException reason, string text)
    {
        db.AddSecurityEvent(
            AuditActions.OrderOperationRejected,
            "order",
            order.Id.ToString(),
            new { order.OrderNo, code = reason.Code, text });
        // The rejection event is saved before the throw so that the audit is written even though
        // the caller receives the exception.
        await db.SaveChangesAsync(CancellationToken.None);
        throw reason;
    }

    public async Task<OrderDto> ReopenAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(AuditActions.OrderReopen, false, ct);
        var order = await LoadOrderAsync(id, ct, true);
        if (await IsRecordedPastDayAsync(order.BusinessDate, ct))
            throw BusinessDayClosedError(order);

        Table? table = null;
        if (order.TableId is { } tableId)
        {
            table = await db.Tables.FirstOrDefaultAsync(t => t.Id == tableId, ct);
            // Reopening is refused only when the table is held by a different order. A free table
            // or a missing table is allowed.
            if (table is not null && table.CurrentOrderId is { } currentOrderId && currentOrderId != order.Id)
                throw new DomainException(DomainErrors.TableOccupied);
        }

        order.Reopen(ctx);
        // The table is occupied only when it is empty, so a table that already points at this
        // order is left unchanged.
        if (table is not null && table.CurrentOrderId is null)
            table.Occupy(order.Id, ctx.Now);

        await db.SaveChangesAsync(ct);
        // Publishing happens after the save, so listeners are notified only of state that has
        // already been stored.
        await PublishOrderChangedAsync(order, AuditActions.OrderReopened, ctx, table, null, ct);
        return Mapping.ToDto(order);
    }
}
