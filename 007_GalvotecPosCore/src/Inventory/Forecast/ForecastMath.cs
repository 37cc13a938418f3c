namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>Small numeric helpers shared by the forecast engine.</summary>
public static class ForecastMath
{
    /// <summary>Median of <paramref name="values"/> (null when empty).</summary>
    public static decimal? Median(IEnumerable<decimal> values)
    {
        // Sorting a copy leaves the caller's sequence untouched; an even count averages the two
        // middle values, so 1, 2, 3, 4 gives 2.5.
        var ordered = values.OrderBy(v => v).ToArray();
        if (ordered.Length == 0) return null;
        int mid = ordered.Length / 2;
        return ordered.Length % 2 == 1
            ? ordered[mid]
            : (ordered[mid - 1] + ordered[mid]) / 2m;
    }

    /// <summary>Median absolute deviation, a robust spread estimate (null when empty).</summary>
    public static decimal? Mad(IReadOnlyCollection<decimal> values)
    {
        // Both medians use the same collection, so an empty input returns null before the
        // deviations are taken.
        if (Median(values) is not { } m) return null;
        return Median(values.Select(v => Math.Abs(v - m)));
    }

    /// <summary>Arithmetic mean (null when empty).</summary>
    public static decimal? Mean(IReadOnlyCollection<decimal> values) =>
        values.Count == 0 ? null : values.Sum() / values.Count;

    /// <summary>Sample standard deviation (null under two observations).</summary>
    public static decimal? StdDev(IReadOnlyCollection<decimal> values)
    {
        if (values.Count < 2) return null;
        decimal mean = values.Sum() / values.Count;
        // Divides by n − 1 for the sample estimate, which is why fewer than two values return
        // null.
        decimal variance = values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1);
        return Sqrt(variance);
    }

    /// <summary>Square root, returning zero for non-positive input.</summary>
    public static decimal Sqrt(decimal value) =>
        value <= 0m ? 0m : (decimal)Math.Sqrt((double)value);

    /// <summary>Clamps <paramref name="value"/> into [<paramref name="min"/>, <paramref name="max"/>].</summary>
    public static decimal Clamp(decimal value, decimal min, decimal max) =>
        Math.Min(max, Math.Max(min, value));

    /// <summary>
    /// Standard-normal z-score for a service-level percentage, using a fixed table with
    /// linear interpolation between the listed points.
    /// </summary>
    public static decimal ZScore(decimal serviceLevelPercent)
    {
        ReadOnlySpan<(decimal Percent, decimal Z)> table =
        [
            (80m, 0.84m), (85m, 1.04m), (90m, 1.28m), (95m, 1.65m),
            (97.5m, 1.96m), (98m, 2.05m), (99m, 2.33m), (99.5m, 2.58m),
        ];
        // Levels outside 80–99.5 clamp to the table ends, so 70 yields 0.84 and 99.9 yields 2.58.
        var value = Clamp(serviceLevelPercent, table[0].Percent, table[^1].Percent);

        for (int i = 1; i < table.Length; i++)
        {
            if (value > table[i].Percent) continue;
            var (p0, z0) = table[i - 1];
            var (p1, z1) = table[i];
            // Example: 96% lies between (95, 1.65) and (97.5, 1.96), giving 1.65 + 0.31 × 1 / 2.5
            // = 1.774.
            return Math.Round(z0 + (z1 - z0) * (value - p0) / (p1 - p0), 4, MidpointRounding.AwayFromZero);
        }

        // Reached only if the loop never returns; the clamp keeps value within the last entry, so
        // the loop always returns first.
        return table[^1].Z;
    }

    /// <summary>Monday-based day-of-week index in [0, 6] for <paramref name="date"/>.</summary>
    public static int WeekdayIndex(DateOnly date) => ((int)date.DayOfWeek + 6) % 7;

    /// <summary>
    /// Rounds <paramref name="quantity"/> up to a whole number of <paramref name="pack"/> or
    /// <paramref name="unit"/> increments.
    /// </summary>
    public static decimal RoundUp(decimal quantity, PackSize? pack, StockUnit unit)
    {
        if (quantity <= 0m) return 0m;

        if (pack is { Factor: > 0m } p)
        {
            // Rounding to 6 places before Ceiling absorbs division noise, so 12 / 0.1 stays 120
            // packs instead of jumping to 121; with Factor 6, quantity 13 gives 3 packs = 18.
            decimal packs = Math.Ceiling(Math.Round(quantity / p.Factor, 6, MidpointRounding.AwayFromZero));
            return packs * p.Factor;
        }

        if (unit is StockUnit.Kilogram or StockUnit.Liter)
        {
            // Weight and volume round up to the next tenth: 2.31 kg becomes 23.1, ceiling 24,
            // returned as 2.4.
            decimal scaled = Math.Ceiling(Math.Round(quantity * 10m, 6, MidpointRounding.AwayFromZero));
            return scaled / 10m;
        }

        return Math.Ceiling(Math.Round(quantity, 6, MidpointRounding.AwayFromZero));
    }
}
