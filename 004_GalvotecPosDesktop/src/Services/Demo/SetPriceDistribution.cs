namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>A single line of a distributed set price: the line's new unit price and, for a multi-unit line
/// that carries the rounding remainder, the price of its split-off unit.</summary>
public sealed record SetPriceShare(decimal UnitPrice, decimal? SplitUnitPrice);

/// <summary>
/// Pure arithmetic — no I/O, no shared state. Distributes a "set" price (e.g. an earlier arrival's promo) over
/// a target person's lines.
/// If the set's cost were spread equally per line, a line with qty 3 (common for water)
/// would get its share spread over its whole qty and the per-unit price would come out different per position.
/// Therefore the distribution is weighted by each line's value (unit price × qty), while still
/// keeping the SUM equal to the per-person set price.
/// </summary>
public static class SetPriceDistribution
{
    /// <summary>
    /// Midpoints round away from zero, so 0.125 becomes 0.13 rather than banker's 0.12.
    /// </summary>
    private static decimal Round2(decimal x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Distributes a total per-person set price over the person's lines.
    /// If the lines have no positive total value, the set price is split equally across them.
    /// </summary>
    public static IReadOnlyList<SetPriceShare> Distribute(decimal perPersonPrice, IReadOnlyList<(decimal LineUnitPrice, decimal TotalQty)> items)
    {
        if (items.Count == 0) return Array.Empty<SetPriceShare>();

        // The weight is the line's value: unit price multiplied by the line's total qty.
        var weights = items.Select(i => i.LineUnitPrice * i.TotalQty).ToList();
        var totalWeight = weights.Sum();

        // 1st pass: per-unit price of each line, from that line's weighted share divided by its total qty.
        var units = new decimal[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            // Example: price 10 over lines (2 × 1) and (1 × 3) gives weights 2 and 3, so shares
            // are 4 and 6.
            var share = totalWeight > 0m ? perPersonPrice * weights[i] / totalWeight : perPersonPrice / items.Count;
            // Three equal qty-1 lines at price 10 each get 3.33, summing to 9.99 and leaving a
            // remainder.
            units[i] = Round2(share / items[i].TotalQty);
        }
        var shares = units.Select(u => new SetPriceShare(u, null)).ToArray();

        // Cost of the lines other than skip (roundings included — the remainder will be distributed properly).
        decimal Others(int skip) => Enumerable.Range(0, items.Count).Where(i => i != skip).Sum(i => Round2(units[i] * items[i].TotalQty));

        // If the rounding happened to produce a perfectly distributed sum, we're done.
        if (Others(-1) == perPersonPrice) return shares;

        // Prefer a single-piece (qty 1) line that can carry the whole remainder.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].TotalQty != 1m) continue;
            // In the three-line example, the last line becomes 10 − 6.66 = 3.34. A negative part
            // is never accepted.
            var part = perPersonPrice - Others(i);
            if (part >= 0m)
            {
                shares[i] = new SetPriceShare(part, null);
                return shares;
            }
        }

        // Otherwise take the last line with qty above 1: its remaining units keep the weighted unit price and one
        // unit is split off with the remainder so that the total matches the set.
        var last = items.Count - 1;
        var qty = items[last].TotalQty;
        if (qty > 1m)
        {
            // Example: one line of qty 3 at price 10 keeps two units at 3.33 and splits off one at
            // 10 − 6.66 = 3.34.
            var first = perPersonPrice - Others(last) - Round2(units[last] * (qty - 1m));
            if (first >= 0m)
            {
                shares[last] = new SetPriceShare(units[last], first);
                return shares;
            }
        }

        // No line can absorb the remainder — keep the rounded weighted prices.
        return shares;
    }
}
