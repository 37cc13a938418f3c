using System.Globalization;

namespace Galvotec.Pos.Contracts.Reports.Executive;

#if false // repeats ReportPreset, ComparisonMode and ChartGranularity in ExecReportModels.cs, the copies built
public enum ReportPreset
{
    Custom, Today, Yesterday, ThisWeek, LastWeek, ThisMonth, LastMonth, Last3Months, Last6Months, ThisYear, LastYear
}

public enum ComparisonMode { None, PreviousPeriod, SameLastYear }

public enum ChartGranularity { Auto, Hour, Day, Week, Month }
#endif

/// <summary>
/// Rapor dönemi ve grafik taneciği yardımcıları.
/// Hafta Pazartesi → Pazar (tr-TR), ay ayın 1'inden başlar.
/// Dönem her zaman kapalı aralık [from, to].
/// </summary>
public static class ReportPeriods
{
    /// <summary>0 = Pazartesi … 6 = Pazar.</summary>
    public static int Weekday(DateOnly d) => ((int)d.DayOfWeek + 6) % 7;

    /// <summary>
    /// Steps back to Monday, e.g. a Sunday moves back 6 days.
    /// </summary>
    public static DateOnly WeekStart(DateOnly d) => d.AddDays(-Weekday(d));

    /// <summary>Ön ayarın verilen güne göre kapalı tarih aralığı.</summary>
    public static (DateOnly From, DateOnly To) Resolve(ReportPreset preset, DateOnly today)
    {
        var ayBasi = new DateOnly(today.Year, today.Month, 1);
        switch (preset)
        {
            case ReportPreset.Today:
                return (today, today);
            case ReportPreset.Yesterday:
                var yesterday = today.AddDays(-1);
                return (yesterday, yesterday);
            case ReportPreset.ThisWeek:
                return (WeekStart(today), today);
            case ReportPreset.LastWeek:
                var haftaBasi = WeekStart(today).AddDays(-7);
                return (haftaBasi, haftaBasi.AddDays(6));
            case ReportPreset.ThisMonth:
                return (ayBasi, today);
            case ReportPreset.LastMonth:
                // AddMonths from the 1st always lands on the 1st, and the day before this month's
                // 1st is the last day of the previous month.
                return (ayBasi.AddMonths(-1), ayBasi.AddDays(-1));
            case ReportPreset.Last3Months:
                // The window starts on the 1st of the month two months back, so it spans two whole
                // months plus the current partial one.
                return (ayBasi.AddMonths(-2), today);
            case ReportPreset.Last6Months:
                return (ayBasi.AddMonths(-5), today);
            case ReportPreset.ThisYear:
                return (new DateOnly(today.Year, 1, 1), today);
            case ReportPreset.LastYear:
                return (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31));
            default:
                return (today, today);
        }
    }

    public static string PresetName(ReportPreset p) => p switch
    {
        ReportPreset.Today => "Bugün",
        ReportPreset.Yesterday => "Dün",
        ReportPreset.ThisWeek => "Bu hafta",
        ReportPreset.LastWeek => "Geçen hafta",
        ReportPreset.ThisMonth => "Bu ay",
        ReportPreset.LastMonth => "Geçen ay",
        ReportPreset.Last3Months => "Son 3 ay",
        ReportPreset.Last6Months => "Son 6 ay",
        ReportPreset.ThisYear => "Bu yıl",
        ReportPreset.LastYear => "Geçen yıl",
        _ => "Özel aralık"
    };

    /// <summary>Ön yüz ön ayarı seçmeden "özel aralık" da gönderse, seçili tarihler bir ön ayarla örtüşüyorsa etiket o ön ayardan gelir.</summary>
    public static ReportPreset Detect(DateOnly from, DateOnly to, DateOnly today)
    {
        // Order matters: the first preset whose range matches wins, e.g. on the 1st of a month
        // Today and ThisMonth both resolve to that single day, and Today is returned.
        foreach (var p in new[] { ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.ThisWeek, ReportPreset.LastWeek,
                                  ReportPreset.ThisMonth, ReportPreset.LastMonth, ReportPreset.Last3Months, ReportPreset.Last6Months,
                                  ReportPreset.ThisYear, ReportPreset.LastYear })
        {
            var (f, t) = Resolve(p, today);
            if (f == from && t == to) return p;
        }
        return ReportPreset.Custom;
    }

    /// <summary>
    /// Inclusive count, so from == to gives 1.
    /// </summary>
    public static int DayCount(DateOnly from, DateOnly to) => to.DayNumber - from.DayNumber + 1;

    /// <summary>Karşılaştırma dönemi: geçen yılın aynı tarihleri ya da önceki dönem (ayın 1'inden başlayan aralık → önceki ayın aynı günleri, ay sonunda kırpılır; Pazartesi başlayan ≤7 gün → önceki hafta; aksi halde hemen önceki eşit uzunlukta dönem).</summary>
    public static (DateOnly From, DateOnly To)? Comparison(DateOnly from, DateOnly to, ComparisonMode mode)
    {
        switch (mode)
        {
            case ComparisonMode.None:
                return null;
            case ComparisonMode.SameLastYear:
                // AddYears moves Feb 29 to Feb 28 in a non-leap year.
                return (from.AddYears(-1), to.AddYears(-1));
            default:
                int n = DayCount(from, to);
                // The month-aligned rule applies only when the range starts on the 1st and stays
                // within one month.
                if (from.Day == 1 && to.Year == from.Year && to.Month == from.Month)
                {
                    var oncekiAy = from.AddMonths(-1);
                    var oncekiAyGunSayisi = new DateOnly(oncekiAy.Year, oncekiAy.Month, DateTime.DaysInMonth(oncekiAy.Year, oncekiAy.Month));
                    // The day count is kept, e.g. Mar 1–31 (31 days) compares with Feb 1–28,
                    // capped at the end of February.
                    var taniciSonGun = oncekiAy.AddDays(n - 1);
                    return (oncekiAy, taniciSonGun > oncekiAyGunSayisi ? oncekiAyGunSayisi : taniciSonGun);
                }
                // A week-aligned range of up to 7 days starting Monday compares with the same
                // weekdays one week back.
                if (Weekday(from) == 0 && n <= 7)
                {
                    return (from.AddDays(-7), from.AddDays(-7 + n - 1));
                }
                // Fallback: the equal-length span ending the day before from, e.g. 10 days from
                // the 15th gives the 5th–14th.
                return (from.AddDays(-n), from.AddDays(-1));
        }
    }

    public static string ComparisonName(ComparisonMode mode) => mode switch
    {
        ComparisonMode.PreviousPeriod => "önceki dönem",
        ComparisonMode.SameLastYear => "geçen yılın aynı dönemi",
        _ => "karşılaştırma yok"
    };

    /// <summary>Otomatik seçim: tek gün → saatlik; ≤62 gün → günlük; ≤200 gün → haftalık; daha uzun → aylık.</summary>
    public static ChartGranularity Effective(ChartGranularity requested, DateOnly from, DateOnly to)
    {
        if (requested != ChartGranularity.Auto) return requested;
        int n = DayCount(from, to);
        // n is at most 1 for a single day, and also when to is before from.
        if (n <= 1) return ChartGranularity.Hour;
        if (n <= 62) return ChartGranularity.Day;
        return n <= 200 ? ChartGranularity.Week : ChartGranularity.Month;
    }

    public static DateOnly BucketStart(DateOnly d, ChartGranularity g) => g switch
    {
        ChartGranularity.Week => WeekStart(d),
        ChartGranularity.Month => new DateOnly(d.Year, d.Month, 1),
        _ => d
    };

    public static IReadOnlyList<DateOnly> Buckets(DateOnly from, DateOnly to, ChartGranularity g)
    {
        var list = new List<DateOnly>();
        // Hourly charts use one bucket; hours are labelled separately through BucketLabel.
        if (g == ChartGranularity.Hour) { list.Add(from); return list; }
        // The first bucket may start before from, e.g. the Monday or the 1st before it, so partial
        // periods get a full bucket key.
        var b = BucketStart(from, g);
        while (b <= to)
        {
            list.Add(b);
            b = g switch
            {
                ChartGranularity.Week => b.AddDays(7),
                ChartGranularity.Month => b.AddMonths(1),
                _ => b.AddDays(1)
            };
        }
        return list;
    }

    public static string BucketLabel(DateOnly start, int hour, ChartGranularity g) => g switch
    {
        ChartGranularity.Hour => $"{hour:00}:00",
        ChartGranularity.Day => start.ToString("dd.MM"),
        ChartGranularity.Week => $"{start:dd.MM} hf.",
        _ => start.ToString("MMM yy", CultureInfo.GetCultureInfo("tr-TR"))
    };

    public static string GranularityName(ChartGranularity g) => g switch
    {
        ChartGranularity.Hour => "Saatlik",
        ChartGranularity.Day => "Günlük",
        ChartGranularity.Week => "Haftalık",
        ChartGranularity.Month => "Aylık",
        _ => "Otomatik"
    };

    /// <summary>Saat aralığı: null/null = tüm gün; yarı açık [from, to); from &gt; to ise aralık gece yarısını aşar.</summary>
    public static bool HourInRange(int hour, int? fromHour, int? toHour)
    {
        if (fromHour is null && toHour is null) return true;
        // A missing bound defaults to the start or end of the day, so only toHour = 5 means
        // 00:00–05:00.
        int f = fromHour ?? 0, t = toHour ?? 24;
        // Equal bounds, e.g. 8–8, mean the whole day rather than an empty range.
        if (f == t) return true;
        // Wrapping case, e.g. 22–3 matches hours 22, 23, 0, 1 and 2.
        return f < t ? hour >= f && hour < t : hour >= f || hour < t;
    }

    /// <summary>Yüzde değişim; önceki dönem null ya da 0 ise null (bölen sıfır → UI "—" gösterir).</summary>
    public static decimal? DeltaPercent(decimal current, decimal? previous)
    {
        if (previous is null or 0m) return null;
        // Dividing by |previous| keeps the sign meaningful when previous is negative: current 50
        // against -100 gives +150.0.
        return Math.Round((current - previous.Value) / Math.Abs(previous.Value) * 100m, 1, MidpointRounding.AwayFromZero);
    }
}
