/*
 * Derives inventory reports as pure static calculations: per-item consumption variance from summed
 * stock movements, profit and margin from a gross price and a recipe cost, an allocation of
 * on-hand stock to receipt lots starting with the newest, and a stock level status. The methods
 * share no state, read only their arguments and can be called in any order.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>
/// Stok ve maliyet analitiği türetmeleri — saf, denetlenebilir fonksiyonlar.
/// Tüm tutarlar ve miktarlar MoneyMath / StockMath kurallarıyla yuvarlanır.
/// </summary>
public static class InventoryAnalytics
{
    /// <summary>Gerçek tüketim ile sayım farkını kalem bazında çıkarır.</summary>
    public static IReadOnlyList<VarianceLine> Variance(IEnumerable<MovementTotal> totals)
    {
        // Each group is one stock item. Sale, comp and waste sums are negated, so negative
        // movement quantities give positive figures, while count adjustments keep their sign.
        return totals
            .GroupBy(t => t.StockItemId)
            .Select(g =>
            {
                decimal sold = StockMath.Qty(-g.Where(t => t.Type is StockMovementType.Sale or StockMovementType.Comp)
                                                .Sum(t => t.Quantity));
                decimal counted = StockMath.Qty(g.Where(t => t.Type == StockMovementType.CountAdjustment)
                                                 .Sum(t => t.Quantity));
                // VariancePercent is counted over sold times 100, rounded to two places away from
                // zero, and null when nothing was sold; for example, sold 40 and counted -2 give
                // -5.00. Comps count toward Expected and SalesValue, while void waste and waste
                // appear only in their own fields.
                return new VarianceLine(
                    g.Key,
                    Expected: sold,
                    SalesValue: MoneyMath.Round(-g.Where(t => t.Type is StockMovementType.Sale or StockMovementType.Comp)
                                                 .Sum(t => t.Value)),
                    CompQuantity: StockMath.Qty(-g.Where(t => t.Type == StockMovementType.Comp).Sum(t => t.Quantity)),
                    VoidWastedQuantity: StockMath.Qty(-g.Where(t => t.Type == StockMovementType.VoidWaste).Sum(t => t.Quantity)),
                    WastedQuantity: StockMath.Qty(-g.Where(t => t.Type == StockMovementType.Waste).Sum(t => t.Quantity)),
                    WasteValue: MoneyMath.Round(-g.Where(t => t.Type is StockMovementType.Waste or StockMovementType.VoidWaste)
                                                  .Sum(t => t.Value)),
                    Counted: counted,
                    CountAdjustmentValue: MoneyMath.Round(g.Where(t => t.Type == StockMovementType.CountAdjustment)
                                                            .Sum(t => t.Value)),
                    VariancePercent: sold > 0
                        ? Math.Round(counted / sold * 100m, 2, MidpointRounding.AwayFromZero)
                        : null);
            })
            .ToList();
    }

    /// <summary>Bir ürünün reçete maliyetinden kâr ve marjı çıkarır.</summary>
    public static ProductProfit Profit(decimal salePriceGross, decimal taxRatePercent, decimal recipeCost)
    {
        // The first value from SplitGross is used as net. Both percentages are taken against net
        // and are null when net is zero or negative; for example, net 100 and cost 35 give 35.00
        // and 65.00.
        var (net, _) = MoneyMath.SplitGross(salePriceGross, taxRatePercent);
        decimal cost = MoneyMath.Round(recipeCost);
        decimal gross = net - cost;
        return new ProductProfit(
            MoneyMath.Round(salePriceGross),
            net,
            cost,
            gross,
            net > 0 ? Math.Round(cost / net * 100m, 2, MidpointRounding.AwayFromZero) : null,
            net > 0 ? Math.Round(gross / net * 100m, 2, MidpointRounding.AwayFromZero) : null);
    }

    /// <summary>
    /// Mevcut stoğu lot maliyetleriyle eşleştirerek son (en yeni) lottan
    /// başlayarak hangi miktarın hangi maliyetten geldiğini gösterir.
    /// </summary>
    public static IReadOnlyList<LotRemaining> EstimateRemaining(
        decimal onHand,
        IEnumerable<ReceiptLot> receipts)
    {
        var result = new List<LotRemaining>();
        decimal remaining = onHand;
        // Newest receipts are matched first: with 12 on hand and lots of 10 (newest) and 5, the
        // result is 10 then 2. Stock beyond the lots' total is not represented, and a zero or
        // negative onHand returns an empty list.
        foreach (var lot in receipts.OrderByDescending(r => r.ReceivedAt))
        {
            if (remaining <= 0) break;
            decimal taken = Math.Min(remaining, lot.Quantity);
            result.Add(new LotRemaining(lot, StockMath.Qty(taken)));
            remaining -= taken;
        }
        return result;
    }

    /// <summary>Kritik stok durumunu hesaplar.</summary>
    public static StockLevelStatus Status(decimal quantity, decimal? minQuantity)
    {
        // Zero or negative stock is Out before the minimum is checked. Without a minimum the
        // status is never Low, and a quantity equal to the minimum is Low.
        if (quantity <= 0) return StockLevelStatus.Out;
        if (minQuantity is { } min && quantity <= min) return StockLevelStatus.Low;
        return StockLevelStatus.Ok;
    }
}
