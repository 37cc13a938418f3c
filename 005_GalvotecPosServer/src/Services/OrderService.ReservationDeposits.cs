/*
 * Applies reservation deposits to an order they were transferred to. The pre-orders linked to the
 * order are loaded oldest first. If the order can still take payment, each remaining deposit
 * becomes a card payment on the order and a movement in the device's open cash session. Each
 * deposit is then marked as applied and logged as a security event. A summary of the deposit
 * totals is returned.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    private async Task<DepositLink> ApplyReservationDepositsAsync(
        Order order, OpContext ctx, CancellationToken ct)
    {
        // Only pre-orders with a positive deposit count. Ordering by transfer time, then by Id,
        // gives a stable order, so earlier deposits are used first.
        var preOrders = await db.ReservationPreOrders
            .Where(p => p.TransferredOrderId == order.Id && p.DepositAmount > 0m)
            .OrderBy(p => p.TransferredAt)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);
        // A false link with zero totals means no deposits are tied to this order.
        if (preOrders.Count == 0)
            return new DepositLink(false, 0m, 0m, 0m, 0m, Guid.Empty);

        decimal applied = 0m;
        // Deposits are applied only to an editable order with no fiscal recovery pending, a
        // positive balance and at least one active line. Otherwise the summary below is still
        // returned, with applied at zero.
        if (preOrders.Any(p => p.DepositRemaining > 0m)
            && order.IsEditable
            && !order.FiscalRecoveryRequired
            && order.Balance > 0m
            && order.ActiveLines.Any())
        {
            var open = await cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct)
                ?? throw new DomainException("<unreadable>");
            var session = await db.CashRegisterSessions
                .Include(s => s.Movements)
                .FirstAsync(s => s.Id == open.Id, ct);

            var ids = preOrders.Select(p => p.ReservationId).ToList();
            var names = await db.Reservations.AsNoTracking()
                .Where(r => ids.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, r => r.CustomerName, ct);

            // Payments and movements use a context with the caller's user, time and device, but
            // with every permission.
            var depositCtx = new OpContext(ctx.UserId, ctx.UserName, PermissionNames.All, ctx.Now, ctx.DeviceId,
                null, null, null, 0m);

            foreach (var preOrder in preOrders.Where(p => p.DepositRemaining > 0m))
            {
                var amount = DepositMath.PendingOnBill(preOrder.DepositRemaining, order.Balance);
                // Once nothing is pending on the bill, later pre-orders are skipped.
                if (amount <= 0m) break;

                order.AddPayment(
                    new PaymentDraft(PaymentType.CreditCard, amount, null, null, "<unreadable>", null, preOrder.Id),
                    null, open.Id, depositCtx);
                session.AddReservationDepositMovement(
                    CashMovementType.In, amount,
                    $"<unreadable>{order.OrderNo}<unreadable>{names.GetValueOrDefault(preOrder.ReservationId)}",
                    preOrder.ReservationId, depositCtx);
                preOrder.ApplyDeposit(amount, ctx.Now);
                db.AddSecurityEvent("<unreadable>", "<unreadable>", order.Id.ToString(),
                    new { Amount = amount, preOrder.ReservationId });
                applied += amount;
            }
        }

        // The sums are taken after the loop, so the totals include what was just applied. Index 0
        // exists because the empty case returned earlier.
        return new DepositLink(
            true,
            applied,
            preOrders.Sum(p => p.DepositAmount),
            preOrders.Sum(p => p.DepositAppliedAmount),
            preOrders.Sum(p => p.DepositRemaining),
            preOrders[0].ReservationId);
    }
}
