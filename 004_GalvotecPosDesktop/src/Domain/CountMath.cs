namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Sayım fişinin toplamı. Eksik ve fazla tutarları pozitif yazılır; net fark fazla − eksiktir.
/// MissingCount, henüz sayılmamış satır sayısıdır.
/// </summary>
public sealed record CountSummary(
    int LineCount,
    int CountedCount,
    int MissingCount,
    decimal ShortValue,
    decimal OverValue,
    decimal NetValue);

/// <summary>Sayım farkı ve tutarı; sunucudaki satır farkıyla aynı yön (sayılan − sistem).</summary>
public static class CountMath
{
    public static decimal Difference(decimal counted, decimal system) => counted - system;

    public static decimal Value(decimal difference, decimal unitCost) => Money.Round(difference * unitCost);

    /// <summary>
    /// Only counted rows contribute to the values; an unknown system quantity counts as zero.
    /// </summary>
    public static CountSummary Summarize(IEnumerable<(decimal? System, decimal? Counted, decimal UnitCost)> rows)
    {
        int lines = 0, counted = 0;
        decimal shortValue = 0m, overValue = 0m;
        foreach (var (system, count, unitCost) in rows)
        {
            lines++;
            if (count is not { } c) continue;
            counted++;
            var value = Value(Difference(c, system ?? 0m), unitCost);
            if (value < 0) shortValue -= value;
            else overValue += value;
        }
        return new CountSummary(lines, counted, lines - counted, shortValue, overValue, overValue - shortValue);
    }
}
