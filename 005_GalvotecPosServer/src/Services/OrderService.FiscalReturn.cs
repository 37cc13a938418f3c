using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// Partial fiscal return (Pavo 1.1.30): the selected lines and quantities are returned with a
    /// return document while the sale stays valid. Checked like a cancellation (RefundPayment on
    /// the user and the approver, reason, receipt proof), limited by what earlier returns left,
    /// refunded cash first, then card, then meal card. Cash goes out of the device's open register
    /// session; without one it is recorded as pending for the owner to pay out. A retried request
    /// with the same selection and reason finds its recorded return instead of returning twice.
    /// </summary>
    public async Task<OrderFiscalReturnResponse> FiscalReturnAsync(Guid id, OrderFiscalReturnRequest request, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(OperationName.FiscalReversal, false, ct);
        ctx.Require(Permission.RefundPayment);
        var approver = ctx.Approver ?? throw new DomainException(Strings.ApproverRequired, Strings.OrderApprover);
        if (!approver.Permissions.Contains(Permission.RefundPayment))
            throw new PermissionDeniedException(Permission.RefundPayment);
        var reason = request.Reason?.Trim();
        if (reason is not { Length: >= 3 })
            throw new DomainException(Strings.OrderIptalGerekceGerekli);
        if (reason.Length > 200) reason = reason[..200];

        await using var lease = await jobs.AcquireOrderAsync(id, ct);
        var order = await LoadOrderAsync(id, ct, true);

        // The same order, selection and reason give the same return key, so a retry finds the
        // return the first call recorded.
        var selectionText = reason + "|" + string.Join(";", request.Lines
            .OrderBy(l => l.LineId)
            .Select(l => l.LineId.ToString("N") + "x" + (l.Quantity?.ToString(CultureInfo.InvariantCulture) ?? "*")));
        var returnKey = HashedKey("R", order.Id, selectionText);
        var recorded = await db.FiscalReturns.AsNoTracking()
            .FirstOrDefaultAsync(r => r.OrderId == order.Id && r.ReturnKey == returnKey, ct);
        if (recorded is not null)
            return ReturnResponse(order, recorded, true);

        var (preview, error) = await GetReturnPreviewAsync(order, ct);
        if (error is not null) await AuditAndThrowAsync(order, error, reason);
        var target = preview!.Target;

        // Each selected line must be returnable and within what earlier returns left; a line
        // without a quantity returns all that is left of it.
        var lines = new List<(ReturnableLineDto Line, decimal Quantity, decimal Amount)>();
        foreach (var selection in request.Lines.GroupBy(l => l.LineId))
        {
            var line = preview.Lines.FirstOrDefault(l => l.LineId == selection.Key);
            var quantity = selection.Any(s => s.Quantity is null) ? line?.RemainingQuantity ?? 0m : selection.Sum(s => s.Quantity!.Value);
            if (line is null || quantity <= 0m || quantity > line.RemainingQuantity)
                await AuditAndThrowAsync(order, new DomainException(ErrorCodes.ValidationFailed), reason);
            var amount = quantity == line!.RemainingQuantity
                ? line.RemainingAmount
                : Math.Round(line.Amount / line.Quantity * quantity, 2, MidpointRounding.AwayFromZero);
            lines.Add((line, quantity, amount));
        }

        var total = lines.Sum(l => l.Amount);
        var cashAmount = Math.Min(total, Math.Max(0m, preview.RemainingCash));
        var cardAmount = Math.Min(total - cashAmount, Math.Max(0m, preview.RemainingCard));
        var mealCardAmount = Math.Min(total - cashAmount - cardAmount, Math.Max(0m, preview.RemainingMealCard));
        if (total <= 0m || cashAmount + cardAmount + mealCardAmount < total)
            await AuditAndThrowAsync(order, new DomainException(ErrorCodes.ValidationFailed), reason);

        // Receipt proof as for a cancellation: matched locally first, the device asked only when
        // a given proof does not match.
        var proofMatched = ReceiptNoMatches(request.ReceiptProof, target.DocumentNo, target.SaleKey);
        if (!proofMatched && !string.IsNullOrWhiteSpace(request.ReceiptProof))
        {
            try
            {
                var resolved = await fiscalGateway.GetSaleAsync(target.SaleKey, CancellationToken.None);
                proofMatched = ReceiptNoMatches(request.ReceiptProof, resolved.DocumentNo, resolved.DeviceSaleNumber);
            }
            catch (Exception ex) when (ex is FiscalException or NotSupportedException or OperationCanceledException)
            {
                logger.LogInformation(Strings.OrderCancelSaleResolveFailed, order.OrderNo, ex.Message);
            }
        }

        var withoutReceipt = !proofMatched && request.WithoutReceipt;
        if (CancelPolicy.RequireReceiptProof && !proofMatched)
        {
            if (!request.WithoutReceipt) await AuditAndThrowAsync(order, new DomainException(Strings.OrderReceiptNumberRequired), reason);
            if (!approver.Permissions.Contains(Permission.ManageSettings)) await AuditAndThrowAsync(order, new PermissionDeniedException(Permission.ManageSettings), reason);
        }

        db.AddSecurityEvent("Order.FiscalReturnRequested", Strings.SecurityEventWarning, order.Id.ToString(), new
        {
            Order = order.OrderNo, Sale = target.SaleKey, ReturnKey = returnKey, Amount = total, Reason = reason,
            ReceiptProof = proofMatched, WithoutReceipt = withoutReceipt, approver.UserId,
        });
        // Saved before the device call, so the attempt stays on record whatever the device does.
        await db.SaveChangesAsync(CancellationToken.None);

        var payments = new List<FiscalReturnPayment>();
        if (cashAmount > 0m) payments.Add(new FiscalReturnPayment { Type = FiscalPaymentType.Cash, Amount = cashAmount });
        if (cardAmount > 0m) payments.Add(new FiscalReturnPayment { Type = FiscalPaymentType.Card, Amount = cardAmount });
        if (mealCardAmount > 0m) payments.Add(new FiscalReturnPayment { Type = FiscalPaymentType.MealCard, Amount = mealCardAmount });
        // No cancellation token: a client that goes away must not abandon a return halfway on the device.
        var result = await fiscalGateway.PartialReturnAsync(new FiscalPartialReturnRequest
        {
            SaleKey = target.SaleKey,
            ReturnKey = returnKey,
            Reason = reason,
            Lines = lines.Select(l => new FiscalReturnLine
            {
                Name = l.Line.Name,
                Quantity = l.Quantity,
                UnitPrice = Math.Round(l.Amount / l.Quantity, 2, MidpointRounding.AwayFromZero),
                Amount = l.Amount,
            }).ToList(),
            Payments = payments,
            ExpectedTotal = total,
        }, CancellationToken.None);

        if (!result.Success)
        {
            var failure = result.ErrorCode == FiscalErrorCode.Unknown ? ErrorCodes.FiscalReturnUnverified : ErrorCodes.FiscalReturnFailed;
            db.AddSecurityEvent("Order.FiscalReturnFailed", Strings.SecurityEventWarning, order.Id.ToString(), new
            {
                Order = order.OrderNo, Sale = target.SaleKey, ReturnKey = returnKey, ErrorCode = result.ErrorCode.ToString(), result.ErrorMessage,
            });
            await db.SaveChangesAsync(CancellationToken.None);
            throw new DomainException(failure, SanitizeDeviceMessage(result.ErrorMessage ?? result.ErrorCode.ToString()));
        }

        // Cash is paid out of the register open on this device; without one the owner pays it.
        var cashOutPending = false;
        if (cashAmount > 0m)
        {
            var open = await cash.FindOpenSessionForPaymentAsync(ctx.DeviceId, CancellationToken.None);
            if (open is null)
            {
                cashOutPending = true;
            }
            else
            {
                var session = await db.CashRegisterSessions.Include(s => s.Movements).FirstAsync(s => s.Id == open.Id, CancellationToken.None);
                session.AddFiscalCancelRefundMovement(cashAmount, $"#{order.OrderNo}", order.Id, ctx);
            }
        }

        var businessDate = await clock.GetBusinessDateAsync(db, CancellationToken.None);
        var fiscalReturn = new FiscalReturn(order, businessDate, target.SaleKey, returnKey,
            result.DocumentNo ?? result.DeviceSaleNumber ?? string.Empty,
            lines.Select(l => new FiscalReturnLineRecord(l.Line.LineId, l.Line.Name, l.Quantity, l.Amount)).ToList(),
            cashAmount, cardAmount, mealCardAmount, reason, ctx.UserId, ctx.UserName,
            approver.UserId, approver.UserName, proofMatched, withoutReceipt, "[]",
            result.Verified?.State.ToString() ?? "Unverified", cashOutPending, ctx.Now);
        db.FiscalReturns.Add(fiscalReturn);
        db.AddSecurityEvent("Order.FiscalReturn", "Order", order.Id.ToString(), new
        {
            order.OrderNo, Sale = target.SaleKey, ReturnKey = returnKey, Document = fiscalReturn.DocumentNo, Amount = total,
            Payments = fiscalReturn.PaymentSummary(), reason, proofMatched, withoutReceipt, cashOutPending, approverId = approver.UserId,
        });
        await db.SaveChangesAsync(CancellationToken.None);
        logger.LogWarning("FiscalReturn order {OrderNo} sale {SaleKey} return {ReturnKey} amount {Amount}: {Payments} | reason {Reason}",
            order.OrderNo, target.SaleKey, returnKey, total, fiscalReturn.PaymentSummary(), reason);
        await PublishOrderChangedAsync(order, "FiscalReturned", ctx, null, null, CancellationToken.None);
        return ReturnResponse(order, fiscalReturn, false);
    }
}
