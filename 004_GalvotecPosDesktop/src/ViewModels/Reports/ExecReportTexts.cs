using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

/// <summary>Yönetici raporlarının kısa ekran metinleri (sekme adları, filtre etiketleri, ödeme adları).</summary>
public static class ExecReportTexts
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Yemek kartında markası da yazılır: "Yemek kartı · Sodexo".</summary>
    public static string PaymentName(PaymentType type, MealCardType? mealCard = null) =>
        type == PaymentType.MealCard && mealCard is { } card
            ? ExecFilterText.PaymentName(type) + " · " + DisplayNames.Of(card)
            : ExecFilterText.PaymentName(type);

    public static string TabTitle(ExecReportTab tab) => tab switch
    {
        ExecReportTab.Summary => "Özet",
        ExecReportTab.Products => "Ürünler",
        ExecReportTab.Staff => "Personel",
        ExecReportTab.Tables => "Masalar",
        ExecReportTab.Density => "Yoğunluk",
        ExecReportTab.StockCover => "Stok yeterliliği",
        ExecReportTab.Cash => "Kasa",
        ExecReportTab.Purchasing => "Satın alma",
        ExecReportTab.QrMenu => "QR menü",
        _ => tab.ToString(),
    };

    public static string HourLabel(int? hour) => hour is { } h ? $"{h:00}:00" : "Tümü";

    public static string CompareShort(bool supported, bool enabled, ComparisonMode mode) =>
        supported && enabled && mode != ComparisonMode.None ? ReportPeriods.ComparisonName(mode) : "Karşılaştırma yok";

    public static string ExtraActive(int count) => count > 0
        ? string.Format(Tr, "Filtreler ({0})", count)
        : "Diğer filtreler";

    public static string GranularityLabel(ChartGranularity chosen, ChartGranularity effective) =>
        chosen == ChartGranularity.Auto ? $"Otomatik ({GranularityName(effective)})" : GranularityName(chosen);

    private static string GranularityName(ChartGranularity g) => g switch
    {
        ChartGranularity.Hour => "Saatlik",
        ChartGranularity.Day => "Günlük",
        ChartGranularity.Week => "Haftalık",
        ChartGranularity.Month => "Aylık",
        _ => "Otomatik",
    };

    /// <summary>Uyarı şeridi: en önemli uyarı ve kalan sayısı; uyarı yoksa null.</summary>
    public static string? AlertsLine(int count, string? first) => count <= 0 || first is null
        ? null
        : count == 1 ? first : string.Format(Tr, "{0} (+{1} uyarı)", first, count - 1);

    public static string PdfSaved(string path) => "PDF kaydedildi: " + path;
}
