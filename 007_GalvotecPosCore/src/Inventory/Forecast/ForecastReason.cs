/*
 * Builds the Turkish "why this amount" line from results that ItemStatistics, DemandForecast and
 * PurchaseSuggestion already hold, without computing anything. Build collects phrases in a list,
 * joins them with "; ", then appends " → " and the suggested amount. Every number goes through
 * Quantity, so all figures share the same tr-TR formatting.
 */
using System.Globalization;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// "Neden bu miktar" satırını KURAR — yalnız metin, hesap yok.
/// </summary>
public static class ForecastReason
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Monday-first. Build indexes this by the position of the largest WeekdayFactors entry, so
    /// that list is read in the same order.
    /// </summary>
    private static readonly string[] DayNames =
    {
        "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"
    };

    /// <summary>
    /// Rounds to two decimals away from zero before formatting. With tr-TR the group separator is
    /// "." and the decimal separator is ",", and trailing zeros drop, so 1234.5 gives "1.234,5" and
    /// 2.005 gives "2,01".
    /// </summary>
    public static string Quantity(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("#,0.##", Tr);

    public static string Quantity(decimal value, StockUnit unit) => $"{Quantity(value)} {StockMath.Symbol(unit)}";

    public static string PackWord(PackSize pack)
    {
        var label = pack.Label.Split('(')[0].Trim(); // "Koli (12 adet)" → "Koli"
        // An empty label falls back to "paket". Turkish lowercasing turns "I" into "ı".
        return label.Length == 0 ? "paket" : label.ToLower(Tr);
    }

    public static string Build(ForecastInput input, ItemStatistics stats, DemandForecast demand, PurchaseSuggestion s)
    {
        var unit = input.Unit;
        var parts = new List<string>();

        // NewItem is checked first, so it wins when both notes are present.
        if (s.Notes.Contains(ForecastNote.NewItem))
        {
            parts.Add(stats.HistoryDays == 0
                ? "Yeni ürün: satış verisi yok"
                : $"Yeni ürün: {stats.HistoryDays} günlük veri, tahmin için yetersiz");
        }
        else if (s.Notes.Contains(ForecastNote.NoConsumption))
        {
            parts.Add("Son 30 günde tüketim yok");
        }
        else
        {
            parts.Add($"Son 30 günde günlük {Quantity(stats.Last30.DailyAverage, unit)}");

            // The season is mentioned only when it moves demand by at least 5%. A multiplier of
            // 1.12 gives "%12 fazla" and 0.9 gives "%10 az".
            if (demand.SeasonApplied && Math.Abs(demand.SeasonMultiplier - 1m) >= 0.05m)
            {
                var pct = Math.Round(Math.Abs(demand.SeasonMultiplier - 1m) * 100m, 0, MidpointRounding.AwayFromZero);
                parts.Add($"geçen yıl bu dönem %{pct.ToString("0", Tr)} {(demand.SeasonMultiplier > 1m ? "fazla" : "az")}");
            }

            if (demand.WeekdayApplied)
            {
                // Max needs a non-empty list whenever WeekdayApplied is true. A top factor of 1.2
                // prints "+%20", and anything below 1.15 is not shown.
                var strongest = demand.WeekdayFactors.Max();
                if (strongest >= 1.15m)
                {
                    var day = demand.WeekdayFactors.ToList().IndexOf(strongest);
                    parts.Add($"en yoğun gün {DayNames[day]} (+%{Math.Round((strongest - 1m) * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", Tr)})");
                }
            }

            // The Demand > 0 guard keeps the waste ratio from dividing by zero. A waste share
            // under 5% is left out.
            if (stats.Last30.Demand > 0 && stats.Last30.Waste / stats.Last30.Demand >= 0.05m)
            {
                parts.Add($"fire payı %{Math.Round(stats.Last30.Waste / stats.Last30.Demand * 100m, 0, MidpointRounding.AwayFromZero).ToString("0", Tr)}");
            }
        }

        // Review and lead-time phrases are given only for items that have usable history.
        if (!s.Notes.Contains(ForecastNote.NewItem) && !s.Notes.Contains(ForecastNote.NoConsumption))
        {
            // A positive override takes precedence over the observed rhythm.
            if (input.ReviewDaysOverride is > 0)
            {
                parts.Add($"{s.ReviewDays} günlük alım");
            }
            else
            {
                parts.Add(stats.RhythmDays is { } rhythm
                    ? $"ortalama {Quantity(rhythm)} günde bir alım"
                    : $"alım ritmi bilinmiyor, {s.ReviewDays} günlük ihtiyaç");
            }

            // A lead time of exactly one day is not mentioned.
            if (s.LeadTimeDays != 1)
            {
                parts.Add($"teslim {s.LeadTimeDays} gün");
            }
        }

        var onHand = $"eldeki {Quantity(s.OnHand, unit)}";
        if (s.InTransit > 0m)
        {
            onHand += $", yolda {Quantity(s.InTransit, unit)}";
        }
        // The minimum stock is shown only for new or idle items, and only when it is positive.
        if ((s.Notes.Contains(ForecastNote.NewItem) || s.Notes.Contains(ForecastNote.NoConsumption)) && input.MinQuantity is > 0m)
        {
            onHand += $", en az stok {Quantity(input.MinQuantity.Value, unit)}";
        }

        parts.Add(onHand);

        // Zero or negative means no purchase. The pack form "count word (quantity)" is used only
        // when both Pack and SuggestedPacks are set. Otherwise the plain quantity is shown.
        var result = s.SuggestedQuantity <= 0m
            ? "alım gerekmiyor"
            : s.Pack is { } pack && s.SuggestedPacks is { } packs
                ? $"{Quantity(packs)} {PackWord(pack)} ({Quantity(s.SuggestedQuantity, unit)})"
                : Quantity(s.SuggestedQuantity, unit);

        return string.Join("; ", parts) + " → " + result;
    }
}
