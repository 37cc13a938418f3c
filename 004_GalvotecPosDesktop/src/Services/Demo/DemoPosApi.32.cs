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
using elh = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoUser;
using elk = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrderLine;
using ell = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoOrder;

/// <inheritdoc cref="IPosApi"/>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private List<string> GetCancelApprovalReasons(ell order, elh user)
    {
        List<string> reasons = new List<string>();
        // Approval is needed above the owner threshold; equal to it is still allowed.
        if (this.b(order).Total > yov.OwnerApprovalAbove)
        {
            reasons.Add(Money.Format(yov.OwnerApprovalAbove, baa.gaz.TM()) + baa.gaz.atX());
        }
        // The cash limit applies only when the order has a live cash payment, and counts this
        // user's cash cancellations on the current business date; reaching the limit already
        // requires approval.
        if (order.yzw.Any(p => !p.IsVoided && p.Type == PaymentType.Cash)
            && yow.Count(c => c.BusinessDate == ykq && c.RequestedBy == user.yyb && c.CashAmount > 0m) >= yov.DailyCashCancelLimitPerUser)
        {
            reasons.Add($"{baa.gaz.atx()}{yov.DailyCashCancelLimitPerUser}{baa.gaz.atY()}");
        }
        return reasons;
    }

    /// <summary>
    /// True when the normalized text equals one of the normalized candidates, or
    /// contains a candidate of at least six characters.
    /// </summary>
    private static bool MatchesAny(string text, params string[] candidates)
    {
        string normalized = h(text);
        if (normalized.Length > 0)
        {
            return candidates
                .Select(candidate => h(candidate))
                .Any(c => c.Length > 0 && (normalized == c || (c.Length >= 6 && normalized.Contains(c, StringComparison.Ordinal))));
        }
        return false;
    }

    private FiscalCancellationDto RecordCancellation(ell order, string reason, elh requestedBy, elh approvedBy, bool ownerApproved, bool limitOverridden, FiscalCancelSource source, bool cardRefund, Guid? partPaymentId = null)
    {
        string docKey = null;
        if (partPaymentId.HasValue)
        {
            Guid paymentId = partPaymentId.GetValueOrDefault();
            // A part cancellation voids every payment sharing the chosen payment's fiscal sale
            // key, so one receipt split across tenders is cancelled as a whole; throws if the id
            // is not on the order.
            docKey = order.yzw.First(p => p.Id == paymentId).FiscalSaleKey;
        }
        // Already voided payments are skipped, so a second cancellation of the same receipt lists
        // and reverses nothing.
        List<PaymentDto> payments = order.yzw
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
        PaymentDto partPayment = partPaymentId.HasValue ? order.yzw.First(p => p.Id == partPaymentId.GetValueOrDefault()) : null;
        FiscalCancellationDto cancellation = new FiscalCancellationDto(
            Guid.NewGuid(),
            order.A,
            order.yzh,
            order.yzi,
            order.yzm,
            partPayment?.FiscalSaleKey ?? order.G ?? baa.gaz.YC(),
            partPayment?.FiscalReceiptNo ?? order.D,
            partPayment != null ? payments.Sum(p => p.Amount) : this.b(order).Total,
            payments.Where(p => p.Type == PaymentType.Cash).Sum(p => p.Amount),
            summary.Length == 0 ? baa.gaz.YC() : summary,
            reason,
            requestedBy.yyb,
            approvedBy.yyb,
            ownerApproved,
            limitOverridden,
            source,
            reversals,
            baa.gaz.aet(),
            DateTimeOffset.Now);
        // The record is stored before the payments are voided, so it counts toward the daily cash
        // limit checked by GetCancelApprovalReasons.
        yow.Add(cancellation);
        for (int i = 0; i < order.yzw.Count; i++)
        {
            PaymentDto payment = order.yzw[i];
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
                    order.yzw[i] = payment with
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
            foreach (elk line in order.yzv)
            {
                line.yzc = false;
            }
            order.yzk = order.yzw.Any(x => !x.IsVoided) ? OrderStatus.Closed : OrderStatus.Open;
            if (order.yzs.HasValue)
            {
                order.yzs = null;
                order.zad++;
            }
            // Receipt fields on the order are cleared only when the cancelled document is the
            // order's main receipt; other part receipts leave them intact.
            if (docKey == order.G)
            {
                order.G = null;
                order.D = null;
                order.yzx = null;
            }
            this.A(order, baa.gaz.aUa());
            return cancellation;
        }
        // Whole-order cancellation reopens the order and clears all receipt data so it can be paid
        // and fiscalised again.
        order.yzk = OrderStatus.Open;
        order.yzs = null;
        order.D = null;
        order.yzx = null;
        order.G = null;
        order.yzy = false;
        order.zad++;
        this.A(order, baa.gaz.aUa());
        return cancellation;
    }

    /// <summary>
    /// Demo-only switch that simulates a return whose answer gets lost.
    /// </summary>
    public bool DemoReturnLosesAnswer
    {
        get
        {
            return ypd;
        }
        set
        {
            ypd = value;
        }
    }

    /// <summary>
    /// Count of return documents this session has issued.
    /// </summary>
    public int DemoReturnsIssued
    {
        get
        {
            return ype;
        }
        private set
        {
            ype = value;
        }
    }

    public Task<FiscalReturnCheckDto> CheckFiscalReturnAsync(Guid orderId, CancellationToken ct = default)
    {
        return this.A<FiscalReturnCheckDto>(() =>
        {
            DemoPosApi.fij state;
            state.o = this.a(orderId);
            // Returns are offered only in this mode and only for orders that hold a fiscal receipt
            // key.
            if (!DemoPavo || state.o.G == null)
            {
                return new FiscalReturnCheckDto(orderId, false, baa.gaz.atS(), baa.gaz.BqE(), Array.Empty<ReturnableLineDto>(), 0m, 0m, 0m, 0m);
            }
            List<ReturnableLineDto> lines = GetReturnableLines(state.o);
            List<FiscalReturnDto> returns = ypc.Where(r => r.OrderId == orderId).ToList();
            return new FiscalReturnCheckDto(
                orderId,
                true,
                null,
                null,
                lines,
                A(PaymentType.Cash, ref state) - returns.Sum(r => r.CashAmount),
                A(PaymentType.CreditCard, ref state) - returns.Sum(r => r.CardAmount),
                A(PaymentType.MealCard, ref state) - returns.Sum(r => r.MealCardAmount),
                returns.Sum(r => r.Amount));
        });
    }

    /// <summary>
    /// Lines of the order that can be returned, each with its net amount and with
    /// the quantity and amount that earlier returns already took back. Voided and
    /// flagged lines, and lines with no positive net amount, drop out.
    /// </summary>
    private List<ReturnableLineDto> GetReturnableLines(ell order)
    {
        // Earlier returns are summed per line id, so a line returned in several steps shows its
        // total returned quantity and amount.
        Dictionary<Guid, (decimal Quantity, decimal Amount)> returned = ypc
            .Where(r => r.OrderId == order.A)
            .SelectMany(r => r.Lines)
            .GroupBy(l => l.LineId)
            .ToDictionary(g => g.Key, g => (g.Sum(l => l.Quantity), g.Sum(l => l.Amount)));
        return order.yzv
            .Where(l => l.yyx != LineStatus.Voided && !l.yyy)
            .Select(l =>
            {
                // Modifier price deltas are added per unit before multiplying by quantity, e.g.
                // (10 + 2) * 3 = 36.
                decimal gross = (l.yyt + l.yyu.Sum(m => m.PriceDelta)) * l.a;
                DiscountDto discount = l.Discount;
                decimal discountAmount = discount == null
                    ? 0m
                    : (discount.Kind == DiscountKind.Percent ? Math.Round(gross * discount.Value / 100m, 2) : discount.Value);
                (decimal returnedQuantity, decimal returnedAmount) = returned.GetValueOrDefault(l.yyq);
                PortionDto portion = l.yys;
                return new ReturnableLineDto(
                    l.yyq,
                    portion == null ? l.yyr.Name : l.yyr.Name + baa.gaz.pY() + portion.Name,
                    l.a,
                    gross - discountAmount,
                    returnedQuantity,
                    returnedAmount);
            })
            .Where(l => l.Amount > 0m)
            .ToList();
    }
}
