using System.Globalization;

namespace Galvotec.Pos.Core.Common;

/// <summary>
/// Central rounding helpers. CLAUDE.md §5.1: round only at presentation/persistence boundaries,
/// re-summing with full precision - "kuruşu her zaman aynı yerde yuvarla". All financial code must
/// use these helpers for rounding.
/// </summary>
public static class MoneyMath
{
    public const int Decimals = 2;
    public const string DefaultCurrency = "TRY";

    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Rounds an amount to kuruş (away from zero, as Turkish commerce expects).</summary>
    public static decimal Round(decimal value)
        => Math.Round(value, Decimals, MidpointRounding.AwayFromZero);

    /// <summary>Rounds a quantity (kg/L) to gram precision.</summary>
    public static decimal RoundQuantity(decimal value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>Percentage of an amount, rounded to kuruş: <paramref name="percent"/> is 0-100 (18 for %18).</summary>
    public static decimal Percent(decimal amount, decimal percent)
        => Round(amount * percent / 100m);

    /// <summary>
    /// Splits a tax-inclusive price into net and tax, rounding the net amount and keeping
    /// <c>net + tax == gross</c> at kuruş precision. CLAUDE.md §5.3: gross prices carry the tax
    /// breakdown underneath.
    /// </summary>
    public static (decimal Net, decimal Tax) SplitGross(decimal gross, decimal ratePercent)
    {
        if (ratePercent < 0)
            throw new ArgumentOutOfRangeException(nameof(ratePercent));

        // Net is derived from the rounded quotient and tax is whatever remains, so the two always
        // sum to Round(gross). For example, gross 10 at 8% gives 10 / 1.08 = 9.259… → net 9.26 and
        // tax 0.74; gross 118 at 18% gives 100 and 18.
        var net = Round(gross / (1 + ratePercent / 100m));
        return (net, Round(gross) - net);
    }

    /// <summary>Splits an amount into equal parts; the kuruş remainder lands on the first parts.</summary>
    public static decimal[] Allocate(decimal total, int parts)
    {
        // Zero parts would leave nothing to put the total into, so it is rejected instead of
        // returning an empty array.
        if (parts <= 0)
            throw new ArgumentOutOfRangeException(nameof(parts));

        var weights = new decimal[parts];
        Array.Fill(weights, 1m);
        return AllocateByWeights(total, weights);
    }

    /// <summary>
    /// Splits an amount over weighted buckets so the parts sum back to <c>Round(|total|)</c>
    /// exactly. A negative <paramref name="total"/> splits the magnitude and negates each part,
    /// so the parts sum back to the rounded negative total.
    /// </summary>
    public static decimal[] AllocateByWeights(decimal total, IReadOnlyList<decimal> weights)
    {
        ArgumentNullException.ThrowIfNull(weights);
        var count = weights.Count;
        var result = new decimal[count];
        if (count == 0)
            return result;
        var sign = total < 0 ? -1m : 1m;
        // Works in whole kuruş as a long, and the decimal-to-long conversion throws
        // OverflowException for totals beyond its range. For example, -10.005 rounds away from
        // zero to 10.01, giving 1001 kuruş, and the sign is reapplied at the end.
        long cents = (long)(Round(Math.Abs(total)) * 100);

        // Largest-remainder allocation on kuruş: weights negative/zero → that share weighs zero;
        // all-zero weights fall back to an even split.
        var w = weights.Select(x => x < 0 ? 0m : x).ToArray();
        var sum = w.Sum();
        if (sum == 0)
        {
            Array.Fill(w, 1m);
            sum = count;
        }

        var baseline = new long[count];
        var remainder = new decimal[count];
        long assigned = 0;
        for (var i = 0; i < count; i++)
        {
            // Floor each exact share and keep the fraction. For 1.00 over weights 1 and 2, the
            // shares are 33.33 → 33 and 66.67 → 66, leaving 1 kuruş unassigned.
            var exact = cents * w[i] / sum;
            baseline[i] = (long)Math.Floor(exact);
            remainder[i] = exact - baseline[i];
            assigned += baseline[i];
        }

        var extra = cents - assigned;
        // Leftover kuruş go to the largest fractions, with index breaking ties. In the example the
        // spare kuruş goes to the second part (0.67), and 10.00 split three ways gives 3.34, 3.33,
        // 3.33.
        foreach (var i in Enumerable.Range(0, count).OrderByDescending(i => remainder[i]).ThenBy(i => i))
        {
            if (extra <= 0) break;
            baseline[i]++;
            extra--;
        }

        for (var i = 0; i < count; i++)
            result[i] = sign * baseline[i] / 100m;
        return result;
    }

    /// <summary>Formats an amount with the Turkish convention: 1.234,56 ₺ (other currencies: the code after the number).</summary>
    public static string Format(decimal amount, string currency = DefaultCurrency)
    {
        // tr-TR N2 uses a dot for thousands and a comma for decimals. The amount is rounded away
        // from zero first, so formatting never uses a different midpoint rule.
        var number = Round(amount).ToString("N2", TurkishCulture);
        return currency == DefaultCurrency ? $"{number} ₺" : $"{number} {currency}";
    }
}
