/*
 * Builds the Turkish filter summary lines for an executive report: a period line, an optional
 * comparison line and, when extra filters are shown, one line joining the area, category, staff,
 * payment and hour filters with " · ". Area, category and staff ids are turned into names through
 * the options lists.
 */
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>Filtre özet satırları — ekran çubuğu ve PDF üstbilgisi aynı cümleyi kurar.</summary>
public static class ExecFilterText
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <param name="showCompare">Mali sekmeler karşılaştırma kullanmadığı için cümleye de gitmez.</param>
    public static IReadOnlyList<string> Lines(
        ExecReportFilter f, ExecFilterOptionsDto? options, DateOnly today, bool showCompare = true, bool showExtra = true)
    {
        var lines = new List<string>();
        // A detected preset shows its name with the range in brackets, while a custom period shows
        // only the range.
        var preset = ReportPeriods.Detect(f.From, f.To, today);
        var range = f.From == f.To ? f.From.ToString("dd.MM.yyyy", Tr) : $"{f.From:dd.MM.yyyy} – {f.To:dd.MM.yyyy}";
        lines.Add("Dönem: " + (preset == ReportPreset.Custom ? range : ReportPeriods.PresetName(preset) + " (" + range + ")"));

        // The comparison line is added only when a comparison period comes back and deconstructs
        // into a start and end.
        if (showCompare && f.Compare != ComparisonMode.None
            && ReportPeriods.Comparison(f.From, f.To, f.Compare) is var (ps, pe))
            lines.Add($"Karşılaştırma: {ReportPeriods.ComparisonName(f.Compare)} ({ps:dd.MM.yyyy} – {pe:dd.MM.yyyy})");

        if (showExtra)
        {
            var extra = new List<string>();
            if (f.AreaId is { } area) extra.Add("Alan: " + Name(options?.Areas, area));
            if (f.CategoryId is { } cat) extra.Add("Kategori: " + Name(options?.Categories, cat));
            if (f.UserId is { } user) extra.Add("Personel: " + Name(options?.Users, user));
            if (f.PaymentType is { } pay) extra.Add("Ödeme: " + PaymentName(pay));
            // A missing FromHour prints as 0 and a missing ToHour as 24, which wraps to 00, so
            // FromHour 9 alone gives "Saat: 09:00–00:00".
            if (f.FromHour is not null || f.ToHour is not null)
                extra.Add($"Saat: {f.FromHour ?? 0:00}:00–{(f.ToHour ?? 24) % 24:00}:00");
            // With no extra filter set, the line reads "Filtre: tümü".
            lines.Add(extra.Count > 0 ? "Filtre: " + string.Join(" · ", extra) : "Filtre: tümü");
        }

        return lines;
    }

    /// <summary>
    /// A missing list or an id not in it yields "seçili".
    /// </summary>
    private static string Name(IReadOnlyList<FilterOptionDto>? list, Guid id) => list?.FirstOrDefault(o => o.Id == id)?.Name ?? "seçili";

    /// <summary>
    /// Payment types not listed fall back to the enum name.
    /// </summary>
    public static string PaymentName(Galvotec.Pos.Contracts.PaymentType p) => p switch
    {
        Galvotec.Pos.Contracts.PaymentType.Cash => "Nakit",
        Galvotec.Pos.Contracts.PaymentType.CreditCard => "Kredi kartı",
        Galvotec.Pos.Contracts.PaymentType.MealCard => "Yemek kartı",
        Galvotec.Pos.Contracts.PaymentType.OnAccount => "Cari hesap",
        Galvotec.Pos.Contracts.PaymentType.AppBalance => "Uygulama bakiyesi",
        Galvotec.Pos.Contracts.PaymentType.ChannelPayment => "Kanal ödemesi",
        _ => p.ToString(),
    };
}
