/*
 * Forecasts net sales for the week and the month that contain asOf from a map of daily totals. The
 * window of up to 56 days before asOf is averaged per weekday, and a clamped trend from its last
 * 14 days scales those averages. The forecast adds the expected values of the days still to come
 * to what is already recorded, and the residual spread sets an interval around the month figure.
 */
namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Hafta ve ay sonu net ciro tahmini: son 8 haftanın aynı hafta günü ortalaması × son 14 günün trendi
/// (1 = normal; 0,7–1,3 arasına kırpılır).
/// Aralık: σ(günlük artık) × 1,28 × √kalan-gün; alt sınır gerçekleşenden küçük olamaz.
/// </summary>
public static class SalesForecaster
{
    public const int WindowDays = 56;
    public const int MinHistoryDays = 14;
    /// <summary>Trend penceresi: son 2 hafta.</summary>
    public const int TrendDays = 14;
    public const string MethodText = "Yöntem: son 8 haftanın aynı gün ortalaması × son 2 haftanın trendi; ay sonu = bugüne kadar gerçekleşen + kalan günlerin tahmini (aralık ≈ %80).";
    public const string InsufficientText = "Tahmin için en az 2 hafta veri gerekir.";

    /// <param name="dailyNetSales">Gün bazında net satış toplamları.</param>
    /// <param name="firstDataDate">İlk veri günü; öncesi pencereye alınmaz. Verilmezse sözlükteki en erken gün kullanılır.</param>
    public static SalesForecastDto Forecast(IReadOnlyDictionary<DateOnly, decimal> dailyNetSales, DateOnly asOf, DateOnly? firstDataDate = null)
    {
        // With no explicit start and an empty map, the start is asOf, which leaves the window
        // empty and leads to the insufficient-data result.
        var startOfData = firstDataDate ?? (dailyNetSales.Count == 0 ? asOf : dailyNetSales.Keys.Min());
        var from = asOf.AddDays(-WindowDays);
        if (from < startOfData) from = startOfData;

        var pencere = new List<(DateOnly Day, decimal Net)>();
        // The window ends the day before asOf, and days absent from the map count as 0.
        for (var d = from; d < asOf; d = d.AddDays(1))
            pencere.Add((d, dailyNetSales.GetValueOrDefault(d)));

        decimal gerceklesen = dailyNetSales.GetValueOrDefault(asOf);
        decimal haftaGerceklesen = SumRange(dailyNetSales, ReportPeriods.WeekStart(asOf), asOf);
        var ayBasi = new DateOnly(asOf.Year, asOf.Month, 1);
        decimal ayGerceklesen = SumRange(dailyNetSales, ayBasi, asOf);

        // With fewer than 14 window days the result is unsuccessful but still keeps the recorded
        // totals, with forecasts of 0 and a trend of 1.
        if (pencere.Count < TrendDays)
            return new SalesForecastDto(false, InsufficientText, MethodText, asOf, pencere.Count, gerceklesen, 0, haftaGerceklesen, 0, ayGerceklesen, 0, 0, 0, 1);

        decimal genelOrtalama = pencere.Average(h => h.Net);
        var gunBasiOrtalama = new decimal[7];
        for (int w = 0; w < 7; w++)
        {
            var grup = pencere.Where(h => ReportPeriods.Weekday(h.Day) == w).Select(h => h.Net).ToList();
            gunBasiOrtalama[w] = grup.Count > 0 ? grup.Average() : genelOrtalama;
        }

        var sonIki = pencere.Skip(Math.Max(0, pencere.Count - TrendDays)).ToList();
        // The trend is recorded sales over expected sales for the last 14 days, e.g. 13,000
        // against 10,000 gives 1.3 and 15,000 is capped at 1.3. When expected is not above 0, the
        // trend stays 1.
        decimal sonIkiOrtalama = sonIki.Sum(h => gunBasiOrtalama[ReportPeriods.Weekday(h.Day)]);
        decimal trend = sonIkiOrtalama > 0 ? Math.Clamp(sonIki.Sum(h => h.Net) / sonIkiOrtalama, 0.7m, 1.3m) : 1m;

        decimal Beklenen(DateOnly d) => gunBasiOrtalama[ReportPeriods.Weekday(d)] * trend;

        var artiklar = pencere.Select(h => (double)(h.Net - Beklenen(h.Day))).ToList();
        double ortalamaArtik = artiklar.Average();
        double sigma = Math.Sqrt(artiklar.Sum(e => (e - ortalamaArtik) * (e - ortalamaArtik)) / Math.Max(1, artiklar.Count - 1));

        // Today counts as the larger of its recorded and expected value, so it never adds less
        // than its expected value.
        decimal yPartiCar = Math.Max(gerceklesen, Beklenen(asOf));
        var haftaSonu = ReportPeriods.WeekStart(asOf).AddDays(6);
        // The sum is recorded sales from Monday through yesterday, plus today, plus expected days
        // up to Sunday; on a Sunday the last range is empty and adds 0.
        decimal haftaTahmin = SumRange(dailyNetSales, ReportPeriods.WeekStart(asOf), asOf.AddDays(-1)) + yPartiCar
            + SumForecast(asOf.AddDays(1), haftaSonu, Beklenen);

        var ayBitisi = new DateOnly(asOf.Year, asOf.Month, DateTime.DaysInMonth(asOf.Year, asOf.Month));
        int kalan = Math.Max(0, ayBitisi.DayNumber - asOf.DayNumber);
        decimal ayTahmin = SumRange(dailyNetSales, ayBasi, asOf.AddDays(-1)) + yPartiCar + SumForecast(asOf.AddDays(1), ayBitisi, Beklenen);
        // Sigma 100 with 9 days left gives 1.28 × 100 × 3 = 384.
        decimal aralik = (decimal)(1.28 * sigma * Math.Sqrt(Math.Max(1, kalan)));

        // The lower bound never drops below the month's recorded total.
        return new SalesForecastDto(true, null, MethodText, asOf, pencere.Count,
            Round(gerceklesen), Round(yPartiCar), Round(haftaGerceklesen), Round(haftaTahmin),
            Round(ayGerceklesen), Round(ayTahmin), Round(Math.Max(ayGerceklesen, ayTahmin - aralik)), Round(ayTahmin + aralik), Math.Round(trend, 2));
    }

    private static decimal SumRange(IReadOnlyDictionary<DateOnly, decimal> data, DateOnly from, DateOnly to)
    {
        decimal t = 0;
        // Both ends are included, and when to is before from the sum is 0.
        for (var d = from; d <= to; d = d.AddDays(1)) t += data.GetValueOrDefault(d);
        return t;
    }

    private static decimal SumForecast(DateOnly from, DateOnly to, Func<DateOnly, decimal> f)
    {
        decimal t = 0;
        for (var d = from; d <= to; d = d.AddDays(1)) t += f(d);
        return t;
    }

    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
