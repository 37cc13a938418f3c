namespace Galvotec.Pos.Server.Reporting;

/// <summary>Exact money arithmetic for the exec report: whole-cent allocation with
/// Hamilton's largest-remainder method, so components always sum to their stored total to
/// the last cent.</summary>
public static class ExecMoney
{
    public static decimal[] Allocate(IReadOnlyList<decimal> values, decimal total)
    {
        var result = new decimal[values.Count];
        if (values.Count == 0) return result;
        // Total is rounded half away from zero to whole cents; e.g. 10.005 becomes 1001 cents.
        var targetCents = (long)Math.Round(total * 100m, MidpointRounding.AwayFromZero);
        var floors = new long[values.Count];
        var fractions = new decimal[values.Count];
        long floorSum = 0;
        for (var i = 0; i < values.Count; i++)
        {
            var cents = values[i] * 100m;
            floors[i] = (long)Math.Floor(cents);
            fractions[i] = cents - floors[i];
            floorSum += floors[i];
        }
        var diff = targetCents - floorSum; // may be negative (rounded-half-up raw sum)
        // Ties on fraction fall back to index order, so equal remainders always resolve the same
        // way.
        var orderUp = Enumerable.Range(0, values.Count)
            .OrderByDescending(i => fractions[i]).ThenBy(i => i).ToArray();
        for (var k = 0; k < orderUp.Length && diff > 0; k++, diff--) floors[orderUp[k]]++;
        // Removal walks from the smallest fraction upward, taking one cent each, so the
        // least-rounded components lose first.
        for (var k = orderUp.Length - 1; k >= 0 && diff < 0; k--, diff++) floors[orderUp[k]]--;
        // Reached only when the gap exceeds one cent per component; the whole remainder goes to
        // the largest fraction so the sum still equals targetCents.
        if (diff != 0) floors[orderUp[0]] += diff; // weird raw total: dump remainder, keep exact
        for (var i = 0; i < values.Count; i++) result[i] = floors[i] / 100m;
        return result;
    }

    /// <summary>Shares of the components' own sum in tenths of a percent (one digit
    /// after the decimal point, as the legacy raport shows), same largest-remainder
    /// idea, summing to exactly 100.0. An all-zero component list yields all zeros.</summary>
    public static decimal[] Percentages(IReadOnlyList<decimal> values)
    {
        var total = values.Sum();
        if (values.Count == 0 || total <= 0m) return new decimal[values.Count];
        var raw = values.Select(v => v / total * 100m).ToList();
        var tenths = raw.Select(r => Math.Floor(r * 10m)).ToArray();
        // Floors drop under one tenth each, so the shortfall is below n tenths and one pass over
        // order always closes it.
        var diff = 1000 - (long)tenths.Sum(); // remaining tenths to hand out (0..n)
        var order = Enumerable.Range(0, raw.Count)
            .OrderByDescending(i => raw[i] * 10m - tenths[i]).ThenBy(i => i).ToArray();
        for (var k = 0; k < order.Length && diff > 0; k++, diff--) tenths[order[k]]++;
        return tenths.Select(t => t / 10m).ToArray();
    }
}
