using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// What a closed order can still return fiscally: the whole-order sale target, the
    /// returns already booked against it, the returnable lines and the cash / card /
    /// meal-card amounts left after those returns. Refused when the device cannot do a
    /// partial return, the order is not closed, the sale is split or shared, a fiscal
    /// recovery is pending, or a part payment is still open.
    /// </summary>
    private async Task<(ReturnContext? Preview, DomainException? Error)> GetReturnPreviewAsync(Order order,
        CancellationToken ct)
    {
        if (!fiscalGateway.SupportsPartialReturn)
        {
            return (null, new DomainException(aua.ezu.aCy(), [aua.ezu.adD()]));
        }
        if (order.Status != OrderStatus.Closed)
        {
            return (null, new DomainException(aua.ezu.acG(), []));
        }

        ReturnableSale? target = ResolveFiscalCancelTarget(order, null, null);
        if (target is null)
        {
            return (null, new DomainException(aua.ezu.aCy(), [aua.ezu.acg()]));
        }
        if (!target.WholeOrder || order.HasFiscalShares)
        {
            return (null, DomainException.WithMessage(aua.ezu.aCy(), aua.ezu.@add(), []));
        }
        if (order.FiscalRecoveryRequired)
        {
            return (null, new DomainException(aua.ezu.qZ(), [order.FiscalRecoveryNote ?? aua.ezu.fV()]));
        }
        if (order.PendingPartPayment is not null)
        {
            return (null, new DomainException(aua.ezu.ri(), []));
        }

        List<FiscalReturn> returns = await db.FiscalReturns.AsNoTracking()
            .Where(r => r.OrderId == order.Id && r.SaleKey == target.SaleKey)
            .OrderBy(r => r.At)
            .ToListAsync(ct);

        // Quantity and amount already returned per line id, summed over every earlier return of
        // this sale; lines never returned have no entry.
        Dictionary<Guid, (decimal Quantity, decimal Amount)> returned = returns
            .SelectMany(r => r.Lines())
            .GroupBy(l => l.LineId)
            .ToDictionary(g => g.Key, g => (g.Sum(l => l.Quantity), g.Sum(l => l.Amount)));
        var effective = order.GetEffectiveLineAmounts();

        // Complimentary and zero-amount lines are left out, since there is nothing to return on
        // them.
        List<ReturnableLineDto> lines = order.ActiveLines
            .Where(l => !l.IsComplimentary && l.TotalAmount > 0m)
            .OrderBy(l => l.LineNo)
            .Select(l => BuildReturnableLine(l, returned, effective))
            .ToList();

        // Each amount is what was paid by that type minus what earlier returns gave back, e.g. 100
        // paid in cash with returns of 30 and 20 leaves 50.
        return (new ReturnContext(target, returns, lines,
            SumPaymentsOfType(order.ActivePayments, PaymentType.Cash) - returns.Sum(r => r.CashAmount),
            SumPaymentsOfType(order.ActivePayments, PaymentType.CreditCard) - returns.Sum(r => r.CardAmount),
            SumPaymentsOfType(order.ActivePayments, PaymentType.MealCard) - returns.Sum(r => r.MealCardAmount)), null);
    }

    /// <summary>
    /// Undo a payment that applied a reservation pre-order's deposit: the deposit goes
    /// back onto the pre-order and a deposit movement is booked in the payment's open
    /// cash session, or else in the device's open session.
    /// </summary>
    private async Task ReverseDepositApplicationAsync(Order order, Payment payment, OpContext ctx,
        CancellationToken ct)
    {
        Guid preId;
        if (payment.DepositPreOrderId is Guid depositPreOrderId)
        {
            preId = depositPreOrderId;
        }
        else
        {
            // A payment without a pre-order id is refused only when its trimmed reference matches
            // the marker text, ignoring case; any other such payment has no deposit to undo.
            string? reference = payment.Reference;
            if (reference is not null
                && string.Equals(reference.Trim(), aua.ezu.aCQ(), StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException(aua.ezu.adE(), [aua.ezu.ade()]);
            }
            return;
        }

        ReservationPreOrder preOrder = await db.ReservationPreOrders
            .FirstOrDefaultAsync(p => p.Id == preId, ct)
            ?? throw new DomainException(aua.ezu.adE(), [aua.ezu.adF()]);

        CashRegisterSession? session = null;
        if (payment.CashRegisterSessionId is Guid sid)
        {
            session = await db.CashRegisterSessions.Include(s => s.Movements)
                .FirstOrDefaultAsync(s => s.Id == sid && s.Status == CashSessionStatus.Open, ct);
        }
        // Falls back to the device's open session when the payment has no session or its session
        // is no longer open; with no open session at all the reversal is refused.
        if (session is null)
        {
            CashRegisterSession open = await cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, ct)
                ?? throw new DomainException(aua.ezu.aaK(), []);
            session = await db.CashRegisterSessions.Include(s => s.Movements)
                .FirstAsync(s => s.Id == open.Id, ct);
        }

        // The deposit movement is booked with all permissions under the caller's user and device,
        // so it does not depend on the caller holding cash-movement rights.
        var systemCtx = new OpContext(ctx.UserId, ctx.UserName, PermissionNames.All, ctx.Now, ctx.DeviceId,
            null, null, null, 0m);
        session.AddReservationDepositMovement(CashMovementType.Out, payment.Amount,
            $"{aua.ezu.adf()}{order.OrderNo}", preOrder.ReservationId, systemCtx);
        // The pre-order gets back exactly the payment amount that the cash movement books out.
        preOrder.ReverseDepositApplication(payment.Amount);
    }
}
