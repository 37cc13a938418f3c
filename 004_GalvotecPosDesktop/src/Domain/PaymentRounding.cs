namespace Galvotec.Pos.Desktop.Domain;

using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

/// <summary>
/// The cash rounding a receipt applies: the rounding remainder is taken off as a discount line.
/// Pure logic; the discount built here is submitted by the caller.
/// </summary>
public static class PaymentRounding
{
    /// <summary>The discount line's reason.</summary>
    public const string Reason = "Yuvarlama";

    /// <summary>The cash denominations a venue rounds the cash total to.</summary>
    public static readonly IReadOnlyList<decimal> Steps = [1m, 5m];

    /// <summary>
    /// How far a balance sits ABOVE its step — zero when the balance is already on the step,
    /// the balance is not positive or the step is off.
    /// </summary>
    public static decimal Remainder(decimal balance, decimal step)
    {
        // A non-positive balance or step yields zero, so a settled or overpaid order and a
        // disabled step never produce a discount.
        if (balance <= 0m || step <= 0m) return 0m;
        // Rounds down to the step, so the remainder is always in [0, step): 47.30 on step 5 gives
        // 45 and a remainder of 2.30.
        var bill = Math.Floor(balance / step) * step;
        return balance - bill;
    }

    /// <summary>
    /// The ORDER_DISCOUNT already on the order: its amount on the current subtotal.
    /// </summary>
    public static decimal ExistingOrderDiscount(OrderDto order) => order.Discount switch
    {
        { Kind: DiscountKind.Amount } d => d.Value,
        { } d => Math.Round(order.Subtotal * d.Value / 100m, 2, MidpointRounding.AwayFromZero),
        null => 0m,
    };

    /// <summary>The discount line: raises the order's EXISTING discount by the remainder.</summary>
    public static DiscountRequest Request(OrderDto order, decimal remainder)
    {
        // The rounding reason is appended to an existing reason only once, so repeated requests do
        // not stack "(Yuvarlama)" suffixes.
        var text = order.Discount?.Reason is { Length: > 0 } reason && !reason.Contains(Reason, StringComparison.Ordinal)
            ? $"{reason} ({Reason})" : Reason;
        // The reason is capped at 200 characters, because an appended suffix can push a long
        // existing reason past that length.
        if (text.Length > 200) text = text[..200];
        return new()
        {
            Kind = DiscountKind.Amount,
            Value = ExistingOrderDiscount(order) + remainder,
            Reason = text,
        };
    }

    /// <summary>
    /// The discount to post when a rounding discount ALREADY exists: raise it by <paramref name="overBy"/>
    /// grossed up for the service charge its taxable base carries (so the gross reduction is
    /// exact).
    /// </summary>
    public static DiscountRequest Correct(OrderDto order, DiscountRequest previous, decimal overBy)
    {
        // With a 10% service charge, 1.10 of net discount takes 1.21 gross off, so overBy is
        // divided by 1.10 before it is added.
        var grossUp = 1m + (order.ServiceChargePercent is > 0 ? order.ServiceChargePercent.Value / 100m : 0m);
        // The corrected value is rounded to cents and floored at zero, so a negative overBy can
        // never post a negative discount.
        var value = Math.Max(0m, Math.Round(previous.Value + overBy / grossUp, 2, MidpointRounding.AwayFromZero));
        return new DiscountRequest { Kind = DiscountKind.Amount, Value = value, Reason = previous.Reason };
    }
}
