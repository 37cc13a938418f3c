namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Reçete hesapları, sunucunun stok kurallarıyla aynı: brüt = net / (1 − fire%/100), fire en çok
/// %95; kâr ve maliyet oranı KDV hariç satış fiyatı üzerinden.
/// </summary>
public static class RecipeMath
{
    public const decimal MaxWastePercent = 95m;

    /// <summary>Maliyet oranı bu yüzdeye kadar iyi, <see cref="HighFoodCostPercent"/>'e kadar dikkat.</summary>
    public const decimal GoodFoodCostPercent = 30m;
    public const decimal HighFoodCostPercent = 40m;

    /// <summary>Kâr özeti; net fiyat 0 ise yüzdeler null.</summary>
    public sealed record RecipeProfit(decimal SalePriceNet, decimal RecipeCost, decimal GrossProfit,
        decimal? FoodCostPercent, decimal? MarginPercent);

    public static bool IsValidWaste(decimal wastePercent) => wastePercent is >= 0m and <= MaxWastePercent;

    /// <example>%10 firede net 9 → brüt 10.</example>
    public static decimal Gross(decimal netQuantity, decimal wastePercent) =>
        wastePercent == 0m ? netQuantity : netQuantity / (1m - wastePercent / 100m);

    /// <summary>
    /// One line in stock units: the entered quantity is converted, the waste added on top and the
    /// gross quantity costed at the item's average cost.
    /// </summary>
    public static RecipeLineCost Line(decimal quantity, UnitOption unit, decimal wastePercent, decimal averageCost)
    {
        var net = StockUnits.ToStock(quantity, unit);
        var gross = StockUnits.RoundQuantity(Gross(net, wastePercent));
        return new RecipeLineCost(net, gross, Money.Round(gross * averageCost));
    }

    /// <summary>A modifier's stock effect has no waste; a negative quantity gives a negative cost.</summary>
    public static decimal EffectCost(decimal quantity, UnitOption unit, decimal averageCost) =>
        Money.Round(StockUnits.ToStock(quantity, unit) * averageCost);

    /// <summary>1 = iyi, 2 = dikkat, 3 = yüksek; oran yoksa (net fiyat 0) 0.</summary>
    public static int FoodCostLevel(decimal? foodCostPercent) => foodCostPercent switch
    {
        null => 0,
        <= GoodFoodCostPercent => 1,
        <= HighFoodCostPercent => 2,
        _ => 3,
    };

    /// <example>KDV dahil 120, %20 KDV → net 100; maliyet 30 → kâr 70, oran %30.</example>
    public static RecipeProfit Profit(decimal salePriceGross, decimal taxRatePercent, decimal recipeCost)
    {
        var net = Money.Round(salePriceGross / (1m + taxRatePercent / 100m));
        var cost = Money.Round(recipeCost);
        var gross = net - cost;
        return new RecipeProfit(net, cost, gross,
            net > 0 ? Math.Round(cost / net * 100m, 2, MidpointRounding.AwayFromZero) : null,
            net > 0 ? Math.Round(gross / net * 100m, 2, MidpointRounding.AwayFromZero) : null);
    }
}
