namespace Galvotec.Pos.Desktop.Services.Demo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

/// <inheritdoc cref="IPosApi"/>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private List<string> GetCancelApprovalReasons(DemoOrder order, DemoUser user)
    {
        List<string> reasons = new List<string>();
        // Approval is needed above the owner threshold; equal to it is still allowed.
        if (this.Calc(order).Total > _fiscalCancelPolicy.OwnerApprovalAbove)
        {
            reasons.Add(Money.Format(_fiscalCancelPolicy.OwnerApprovalAbove, baa.gaz.TM()) + baa.gaz.atX());
        }
        // The cash limit applies only when the order has a live cash payment, and counts this
        // user's cash cancellations on the current business date; reaching the limit already
        // requires approval.
        if (order.Payments.Any(p => !p.IsVoided && p.Type == PaymentType.Cash)
            && _fiscalCancellations.Count(c => c.BusinessDate == _today && c.RequestedBy == user.Name && c.CashAmount > 0m) >= _fiscalCancelPolicy.DailyCashCancelLimitPerUser)
        {
            reasons.Add($"{baa.gaz.atx()}{_fiscalCancelPolicy.DailyCashCancelLimitPerUser}{baa.gaz.atY()}");
        }
        return reasons;
    }

    /// <summary>
    /// True when the normalized text equals one of the normalized candidates, or
    /// contains a candidate of at least six characters.
    /// </summary>
    private static bool MatchesAny(string text, params string[] candidates)
    {
        string normalized = NormalizeToken(text);
        if (normalized.Length > 0)
        {
            return candidates
                .Select(candidate => NormalizeToken(candidate))
                .Any(c => c.Length > 0 && (normalized == c || (c.Length >= 6 && normalized.Contains(c, StringComparison.Ordinal))));
        }
        return false;
    }

    private FiscalCancellationDto RecordCancellation(DemoOrder order, string reason, DemoUser requestedBy, DemoUser approvedBy, bool ownerApproved, bool limitOverridden, FiscalCancelSource source, bool cardRefund, Guid? partPaymentId = null)
    {
        string docKey = null;
        if (partPaymentId.HasValue)
        {
            Guid paymentId = partPaymentId.GetValueOrDefault();
            // A part cancellation voids every payment sharing the chosen payment's fiscal sale
            // key, so one receipt split across tenders is cancelled as a whole; throws if the id
            // is not on the order.
            docKey = order.Payments.First(p => p.Id == paymentId).FiscalSaleKey;
        }
        // Already voided payments are skipped, so a second cancellation of the same receipt lists
        // and reverses nothing.
        List<PaymentDto> payments = order.Payments
            .Where(p => !p.IsVoided && (!partPaymentId.HasValue || p.FiscalSaleKey == docKey))
            .ToList();
        string summary = string.Join(baa.gaz.ux(), payments
            .GroupBy(p => p.Type)
            .Select(g => $"{DisplayNames.Of(g.Key)}{baa.gaz.pY()}{g.Sum(p => p.Amount).ToString(baa.gaz.zE())}"));
        List<FiscalCancelReversalDto> reversals = payments.Select(p =>
        {
            FiscalCancelReversalKind kind;
            switch (p.Type)
            {
                case PaymentType.Cash:
                    kind = FiscalCancelReversalKind.Cash;
                    break;

                case PaymentType.CreditCard:
                    kind = cardRefund ? FiscalCancelReversalKind.CardRefund : FiscalCancelReversalKind.CardVoid;
                    break;

                default:
                    kind = FiscalCancelReversalKind.Other;
                    break;
            }
            // Card reversals carry the masked PAN and bank name so the refund or slip can be
            // matched to the original card payment.
            return new FiscalCancelReversalDto(kind, p.Amount, true, p.CardMaskedPan, p.CardBankName);
        }).ToList();
        // Non-null only for a part cancellation; it then decides the receipt key, number and
        // amount recorded below instead of the order's own.
        PaymentDto partPayment = partPaymentId.HasValue ? order.Payments.First(p => p.Id == partPaymentId.GetValueOrDefault()) : null;
        FiscalCancellationDto cancellation = new FiscalCancellationDto(
            Guid.NewGuid(),
            order.Id,
            order.Number,
            order.BusinessDate,
            order.TableName,
            partPayment?.FiscalSaleKey ?? order.FiscalSaleKey ?? baa.gaz.YC(),
            partPayment?.FiscalReceiptNo ?? order.FiscalNumber,
            partPayment != null ? payments.Sum(p => p.Amount) : this.Calc(order).Total,
            payments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
            summary.Length == 0 ? baa.gaz.YC() : summary,
            reason,
            requestedBy.Name,
            approvedBy.Name,
            ownerApproved,
            limitOverridden,
            source,
            reversals,
            baa.gaz.aet(),
            DateTimeOffset.Now);
        // The record is stored before the payments are voided, so it counts toward the daily cash
        // limit checked by GetCancelApprovalReasons.
        _fiscalCancellations.Add(cancellation);
        for (int i = 0; i < order.Payments.Count; i++)
        {
            PaymentDto payment = order.Payments[i];
            if (payment != null && !payment.IsVoided)
            {
                if (!partPaymentId.HasValue || payment.FiscalSaleKey == docKey)
                {
                    string suffix;
                    switch (payment.Type)
                    {
                        case PaymentType.Cash:
                            suffix = baa.gaz.aty();
                            break;

                        case PaymentType.CreditCard:
                            suffix = cardRefund ? baa.gaz.atz() : baa.gaz.atZ();
                            break;

                        default:
                            suffix = baa.gaz.pX();
                            break;
                    }
                    order.Payments[i] = payment with
                    {
                        IsVoided = true,
                        VoidReason = baa.gaz.aUA() + reason + suffix
                    };
                }
            }
        }
        // Part cancellation: lines lose their flag and the order stays Paid while any payment is
        // still live, otherwise it falls back to Open.
        if (partPayment != null)
        {
            foreach (DemoOrderLine line in order.Lines)
            {
                line.PartPaid = false;
            }
            order.Status = order.Payments.Any(x => !x.IsVoided) ? OrderStatus.Closed : OrderStatus.Open;
            if (order.ClosedAt.HasValue)
            {
                order.ClosedAt = null;
                order.Version++;
            }
            // Receipt fields on the order are cleared only when the cancelled document is the
            // order's main receipt; other part receipts leave them intact.
            if (docKey == order.FiscalSaleKey)
            {
                order.FiscalSaleKey = null;
                order.FiscalNumber = null;
                order.Discount = null;
            }
            this.RaiseOrderChanged(order, baa.gaz.aUa());
            return cancellation;
        }
        // Whole-order cancellation reopens the order and clears all receipt data so it can be paid
        // and fiscalised again.
        order.Status = OrderStatus.Open;
        order.ClosedAt = null;
        order.FiscalNumber = null;
        order.Discount = null;
        order.FiscalSaleKey = null;
        order.FiscalRecoveryRequired = false;
        order.Version++;
        this.RaiseOrderChanged(order, baa.gaz.aUa());
        return cancellation;
    }

    /// <summary>
    /// Demo-only switch that simulates a return whose answer gets lost.
    /// </summary>
    public bool DemoReturnLosesAnswer
    {
        get
        {
            return _demoReturnLosesAnswer;
        }
        set
        {
            _demoReturnLosesAnswer = value;
        }
    }

    /// <summary>
    /// Count of return documents this session has issued.
    /// </summary>
    public int DemoReturnsIssued
    {
        get
        {
            return _demoReturnsIssued;
        }
        private set
        {
            _demoReturnsIssued = value;
        }
    }

    public Task<FiscalReturnCheckDto> CheckFiscalReturnAsync(Guid orderId, CancellationToken ct = default)
    {
        return this.Run<FiscalReturnCheckDto>(() =>
        {
            DemoPosApi.ReturnCheckOrder state;
            state.o = this.GetOrder(orderId);
            // Returns are offered only in this mode and only for orders that hold a fiscal receipt
            // key.
            if (!DemoPavo || state.o.FiscalSaleKey == null)
            {
                return new FiscalReturnCheckDto(orderId, false, baa.gaz.atS(), baa.gaz.BqE(), Array.Empty<ReturnableLineDto>(), 0m, 0m, 0m, 0m);
            }
            List<ReturnableLineDto> lines = GetReturnableLines(state.o);
            List<FiscalReturnDto> returns = _fiscalReturns.Where(r => r.OrderId == orderId).ToList();
            return new FiscalReturnCheckDto(
                orderId,
                true,
                null,
                null,
                lines,
                PaidBy(PaymentType.Cash, ref state) - returns.Sum(r => r.CashAmount),
                PaidBy(PaymentType.CreditCard, ref state) - returns.Sum(r => r.CardAmount),
                PaidBy(PaymentType.MealCard, ref state) - returns.Sum(r => r.MealCardAmount),
                returns.Sum(r => r.Amount));
        });
    }

    /// <summary>
    /// Lines of the order that can be returned, each with its net amount and with
    /// the quantity and amount that earlier returns already took back. Voided and
    /// flagged lines, and lines with no positive net amount, drop out.
    /// </summary>
    private List<ReturnableLineDto> GetReturnableLines(DemoOrder order)
    {
        // Earlier returns are summed per line id, so a line returned in several steps shows its
        // total returned quantity and amount.
        Dictionary<Guid, (decimal Quantity, decimal Amount)> returned = _fiscalReturns
            .Where(r => r.OrderId == order.Id)
            .SelectMany(r => r.Lines)
            .GroupBy(l => l.LineId)
            .ToDictionary(g => g.Key, g => (g.Sum(l => l.Quantity), g.Sum(l => l.Amount)));
        return order.Lines
            .Where(l => l.Status != LineStatus.Voided && !l.FromSetMenu)
            .Select(l =>
            {
                // Modifier price deltas are added per unit before multiplying by quantity, e.g.
                // (10 + 2) * 3 = 36.
                decimal gross = (l.UnitPrice + l.Modifiers.Sum(m => m.PriceDelta)) * l.Quantity;
                DiscountDto discount = l.Discount;
                decimal discountAmount = discount == null
                    ? 0m
                    : (discount.Kind == DiscountKind.Percent ? Math.Round(gross * discount.Value / 100m, 2) : discount.Value);
                (decimal returnedQuantity, decimal returnedAmount) = returned.GetValueOrDefault(l.Id);
                PortionDto portion = l.Portion;
                return new ReturnableLineDto(
                    l.Id,
                    portion == null ? l.Product.Name : l.Product.Name + baa.gaz.pY() + portion.Name,
                    l.Quantity,
                    gross - discountAmount,
                    returnedQuantity,
                    returnedAmount);
            })
            .Where(l => l.Amount > 0m)
            .ToList();
    }
}
