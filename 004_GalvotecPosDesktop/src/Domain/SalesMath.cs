using System.Globalization;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// The SATIŞ screen's own arithmetic — tax, the line multiplier and the displayed
/// adjustments. Pure logic; the screen only asks it questions and renders the answers.
/// </summary>
public static class SalesMath
{
    /// <summary>
    /// These are the party counts offered as split shortcuts.
    /// </summary>
    public static readonly IReadOnlyList<int> SplitPresets = [2, 3, 4, 5, 6];

    /// <summary>The largest multiplier a numpad entry may mean.</summary>
    public const int MaxMultiplier = 99;

    /// <summary>
    /// The multiplier the open line's "× n" typed entry stands for: a bare integer between
    /// 2 and <see cref="MaxMultiplier"/>, nothing else. Every other entry — blank, negative,
    /// decimal, out of range, non-digit — is no multiplier.
    /// </summary>
    public static bool TryParseMultiplier(string? text, out int multiplier)
    {
        multiplier = 1;
        var value = text?.Trim();
        // At most two ASCII digits, so int.Parse cannot fail or overflow, and signs, spaces and
        // decimals are rejected up front.
        if (string.IsNullOrEmpty(value) || value.Length > 2 || !value.All(char.IsAsciiDigit)) return false;
        var parsed = int.Parse(value, CultureInfo.InvariantCulture);
        // One is not a multiplier, so "1" and "0" fail; on false the multiplier stays 1.
        if (parsed is < 2 or > MaxMultiplier) return false;
        multiplier = parsed;
        return true;
    }

    /// <summary>
    /// The tax share of a gross amount whose unit price ALREADY includes the tax
    /// (fiyat KDV dahil): <c>gross × rate ÷ (100 + rate)</c>, rounded via <see cref="Money.Round"/>.
    /// </summary>
    public static decimal IncludedTax(decimal grossIncludingTax, decimal ratePercent) =>
        ratePercent > 0 ? Money.Round(grossIncludingTax * ratePercent / (100m + ratePercent)) : 0m;

    /// <summary>
    /// The open sale's displayed discount and service-charge shares on the pending gross:
    /// a percentage toplam indirimi takes its share, the hizmet bedeli sits on the base left over.
    /// </summary>
    public static (decimal Discount, decimal Service) PendingAdjustments(
        decimal pendingAfterPromotion, DiscountDto? orderDiscount, decimal? serviceChargePercent)
    {
        // An empty or negative pending gross yields no discount or service charge.
        if (pendingAfterPromotion <= 0m) return (0m, 0m);
        // Only percentage discounts are spread onto the pending gross; a fixed-amount discount
        // shows as zero here. The share never exceeds the gross.
        var discount = orderDiscount is { Kind: DiscountKind.Percent, Value: > 0 } d
            ? Math.Min(pendingAfterPromotion, Money.Round(pendingAfterPromotion * d.Value / 100m))
            : 0m;
        // Service is charged on the gross after discount: 200 with 10% off and 10% service gives
        // discount 20 and service 18.
        var service = serviceChargePercent is > 0
            ? Money.Round((pendingAfterPromotion - discount) * serviceChargePercent.Value / 100m)
            : 0m;
        return (discount, service);
    }

    /// <summary>
    /// The order's full tax: the committed lines' server breakdown plus an estimate for the
    /// open cart.
    /// </summary>
    public static decimal TaxTotal(IEnumerable<TaxLineDto>? serverBreakdown, IEnumerable<(decimal Gross, decimal RatePercent)> pending)
    {
        // A null server breakdown counts as zero committed tax.
        var committed = serverBreakdown?.Sum(t => t.TaxAmount) ?? 0m;
        // Each open line is rounded on its own before summing, so the estimate can differ by cents
        // from rounding the summed gross.
        var open = pending.Sum(p => LineTax(p.Gross, p.RatePercent));
        return Money.Round(committed + open);
    }

    /// <summary>
    /// The tax INSIDE a gross that already carries it (fiyat KDV dahil): the rounded gross
    /// less the rounded net.
    /// </summary>
    public static decimal LineTax(decimal gross, decimal ratePercent) =>
        ratePercent <= 0m ? 0m
        : Money.Round(gross) - Money.Round(gross / (1m + ratePercent / 100m));

    /// <summary>
    /// The product tile grid's column count for the order pane's width, held to 3–8;
    /// 4 when the width is unknown.
    /// </summary>
    public static int TileColumns(double width, double minTile = 148) =>
        double.IsNaN(width) || width <= 0 ? 4 : Math.Clamp((int)Math.Floor(width / minTile), 3, 8);
}
