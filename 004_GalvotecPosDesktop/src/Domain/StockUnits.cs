using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>A unit a user can pick, and what one of them is worth in the item's stock unit.</summary>
/// <remarks>
/// <see cref="FactorToStock"/> multiplies a quantity written in this unit into the stock unit.
/// </remarks>
public sealed record UnitOption(string Label, StockUnit? Unit, Guid? ConversionId, decimal FactorToStock)
{
    public override string ToString() => Label;
}

public static class StockUnits
{
    /// <summary>Decimal places kept on a quantity - grams are 0,001 kg.</summary>
    public const int QuantityDecimals = 4;

    /// <summary>Unit costs reach six decimals because a gram of a 500 TL/kg item is 0,0005 TL.</summary>
    public const int CostDecimals = 6;

    /// <summary>
    /// Every unit not listed as mass, volume or portion counts as Count, so a new enum member is
    /// treated as a countable unit until added here.
    /// </summary>
    public static UnitDimension DimensionOf(StockUnit unit) => unit switch
    {
        StockUnit.Kilogram or StockUnit.Gram => UnitDimension.Mass,
        StockUnit.Liter or StockUnit.Milliliter => UnitDimension.Volume,
        StockUnit.Portion => UnitDimension.Portion,
        _ => UnitDimension.Count
    };

    /// <summary>
    /// How much of the dimension's base unit one of <paramref name="unit"/> is. Kilogram and
    /// liter are the bases; Gram and Milliliter are their thousandth.
    /// </summary>
    public static decimal BaseFactor(StockUnit unit) =>
        unit is StockUnit.Gram or StockUnit.Milliliter ? 0.001m : 1m;

    public static string Label(StockUnit unit) => unit switch
    {
        StockUnit.Kilogram => baa.gaz.tX(),
        StockUnit.Gram => baa.gaz.tw(),
        StockUnit.Liter => baa.gaz.tY(),
        StockUnit.Milliliter => baa.gaz.tx(),
        StockUnit.Portion => baa.gaz.ty(),
        _ => baa.gaz.tZ()
    };

    public static bool AreCompatible(StockUnit a, StockUnit b) => DimensionOf(a) == DimensionOf(b);

    /// <summary>Convert a quantity between compatible units; throws on an incompatible pair.</summary>
    public static decimal Convert(decimal quantity, StockUnit from, StockUnit to)
    {
        // This check must come first: the factor arithmetic alone would happily turn grams into
        // liters.
        if (!AreCompatible(from, to))
            throw new InvalidOperationException(Label(from) + baa.gaz.Ul() + Label(to) + baa.gaz.zc());

        // Both factors are relative to the shared base, so 250 g to kg is 250 × 0,001 / 1 = 0,25.
        // Count and Portion units all have factor 1, so they convert one to one.
        return quantity * BaseFactor(from) / BaseFactor(to);
    }

    public static decimal RoundQuantity(decimal q) =>
        decimal.Round(q, QuantityDecimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// What a user can write a quantity in while working with an item stocked in
    /// <paramref name="stockUnit"/>: the stock unit itself, its compatible units, and the item's
    /// own named conversions.
    /// </summary>
    public static IReadOnlyList<UnitOption> OptionsFor(
        StockUnit stockUnit,
        IEnumerable<StockItemConversionDto>? conversions)
    {
        // The stock unit is always first with factor 1, and Find falls back to index 0, so the
        // list is never empty and the fallback is always the stock unit.
        var options = new List<UnitOption>
        {
            new(Label(stockUnit), stockUnit, null, 1m)
        };

        // Standard units of the same dimension after the stock unit.
        foreach (var unit in Enum.GetValues<StockUnit>()
                     .Where(u => u != stockUnit && AreCompatible(u, stockUnit)))
            options.Add(new UnitOption(Label(unit), unit, null, Convert(1m, unit, stockUnit)));

        // Named conversions the backend returned.
        foreach (var c in conversions ?? Enumerable.Empty<StockItemConversionDto>())
            options.Add(new UnitOption(c.Name, null, c.Id, c.Factor));

        return options;
    }

    public static IReadOnlyList<UnitOption> OptionsFor(StockItemDto item) =>
        OptionsFor(item.Unit, item.Conversions);

    /// <summary>
    /// The option a reference points at. A reference remembers WHICH reading it was made in by id,
    /// so a stored line picks its own conversion and not whichever of two same-dimension
    /// conversions comes first.
    /// </summary>
    public static UnitOption Find(
        IReadOnlyList<UnitOption> options,
        StockUnit? unit,
        Guid? conversionId)
    {
        // The conversion id is tried before the unit so a stored line keeps its own named
        // conversion. An id no longer in the list falls through to the unit, then to the stock
        // unit.
        if (conversionId is { } id)
        {
            var found = options.FirstOrDefault(o => o.ConversionId == id);
            if (found is not null)
                return found;
        }

        if (unit is { } u)
        {
            // Named conversions carry a null Unit, so only standard options can match here.
            var found = options.FirstOrDefault(o => o.ConversionId is null && o.Unit == u);
            if (found is not null)
                return found;
        }

        return options[0];
    }

    /// <summary>
    /// Quantity in the item's stock unit, rounded to the same four places as every stored quantity.
    /// </summary>
    public static decimal ToStock(decimal quantity, UnitOption option) =>
        RoundQuantity(quantity * option.FactorToStock);

    /// <summary>The quantity and its unit, without much of a sentence around it - "24 Adet", "1,250 kg".</summary>
    public static string FormatQuantity(decimal q) =>
        q.ToString("0.####", Money.Turkish);

    public static string FormatQuantity(decimal q, StockUnit unit) =>
        FormatQuantity(q) + " " + Label(unit);

    /// <summary>
    /// A cost per unit, the denominator named. Costs below one are written with more decimals.
    /// </summary>
    public static string FormatUnitCost(decimal cost, StockUnit unit) =>
        (Math.Abs(cost) >= 1m
            ? cost.ToString(baa.gaz.zE(), Money.Turkish)
            : cost.ToString(baa.gaz.zd(), Money.Turkish)) + " / " + Label(unit);

    /// <summary>What a named conversion reads as, and the gram twin when the base reading is a fraction.</summary>
    public static string ConversionText(StockUnit stockUnit, string name, decimal factor)
    {
        var text = $"{baa.gaz.zF()}{name}{baa.gaz.zf()}{FormatQuantity(factor)} {Label(stockUnit)}";

        // A fraction of a kilogram or liter is also written in grams or milliliters.
        if (factor < 1m && stockUnit is StockUnit.Kilogram or StockUnit.Liter)
            text += $"{baa.gaz.Ts()}{FormatQuantity(factor * 1000m)} {Label(stockUnit is StockUnit.Kilogram ? StockUnit.Gram : StockUnit.Milliliter)}{baa.gaz.RP()}";

        return text;
    }

    /// <summary>Reasons a conversion must be rejected, with unit-dimension awareness.</summary>
    public static string? ValidateConversion(StockUnit stockUnit, string? name, decimal factor, IEnumerable<string> otherNames)
    {
        var n = (name ?? string.Empty).Trim();

        // Length is checked after trimming, so a name of only spaces is rejected as empty.
        if (n.Length is 0 or > 30)
            return Strings.Stk_ConvNameInvalid;

        // A zero or negative factor is rejected; it would turn any quantity into zero or a
        // negative stock amount.
        if (factor is <= 0m or > 1_000_000m)
            return Strings.Stk_ConvFactorInvalid;

        // A name that reads as a standard unit of the same dimension is reserved.
        if (Enum.GetValues<StockUnit>().Any(u =>
                AreCompatible(u, stockUnit) &&
                string.Equals(Label(u), n, StringComparison.CurrentCultureIgnoreCase)))
            return Strings.Stk_ConvNameReserved;

        // Other names are trimmed before comparing, matching the trim applied to the new name.
        return otherNames.Any(o => string.Equals(o.Trim(), n, StringComparison.CurrentCultureIgnoreCase))
            ? Strings.Stk_ConvNameDuplicate
            : null;
    }
}
