/*
 * View model for the summary tab of an executive report. LoadAsync fetches an ExecSummaryDto from
 * the API, records the filter and passes the DTO to Apply. Apply rebuilds every bindable
 * collection from it: KPI and forecast cards, a current-versus-previous line chart, a weekday ×
 * hour heatmap, category, payment and top-product bars, a payment donut and alert rows. Apply
 * replaces each property with a new object rather than changing the old one. Alert rows lead back
 * to other tabs through OpenAlert, which raises OpenTabRequested for the hosting page to handle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Views.Reports.Controls;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

public sealed partial class ExecSummaryTabViewModel : ExecTabBase, IExecReportTabLink
{
    /// <summary>
    /// Index order matches the first dimension of HeatValues, so label 0 sits on heatmap row 0.
    /// </summary>
    public static IReadOnlyList<string> WeekdayShort { get; } = ["Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz"];
    /// <summary>
    /// Yields "00" through "23", one label per heatmap column.
    /// </summary>
    public static IReadOnlyList<string> HourLabels { get; } = [.. Enumerable.Range(0, 24).Select(h => h.ToString("00"))];

    public ExecSummaryTabViewModel(PageContext ctx, ILicenseState? license = null) : base(ctx, license) { }

    public override ExecReportTab Key => ExecReportTab.Summary;
    public override string PdfTitle => "Yönetici Özeti";
    public override bool SupportsGranularity => true;

    /// <summary>Özetten bir sekmeye geçiş (uyarı linki) — Sayfa bağlanır.</summary>
    public event Action<ExecReportTab>? OpenTabRequested;

    [ObservableProperty]
    private ExecSummaryDto? _data;
    [ObservableProperty] private IReadOnlyList<ExecKpiCard> _cards = [];
    [ObservableProperty] private IReadOnlyList<ExecKpiCard> _forecastCards = [];
    [ObservableProperty] private string _forecastText = "";
    [ObservableProperty] private IReadOnlyList<ChartSeries> _series = [];
    [ObservableProperty] private IReadOnlyList<string> _seriesLabels = [];
    [ObservableProperty] private string _seriesTitle = "";
    /// <summary>
    /// Rows are weekdays (0–6) and columns are hours (0–23). Apply assigns a fresh array so that a
    /// change notification is raised.
    /// </summary>
    [ObservableProperty] private decimal[,] _heatValues = new decimal[7, 24];
    [ObservableProperty] private IReadOnlyList<ShareBarItem> _categoryBars = [];
    [ObservableProperty] private IReadOnlyList<ShareBarItem> _paymentBars = [];
    [ObservableProperty] private IReadOnlyList<ExecAlertRow> _alerts = [];
    [ObservableProperty] private string? _costHint;
    [ObservableProperty] private IReadOnlyList<DonutSlice> _paymentSlices = [];
    [ObservableProperty] private string _paymentTotalText = "";
    [ObservableProperty] private IReadOnlyList<ShareBarItem> _topProductBars = [];
    /// <summary>
    /// False only when the DTO carries no top-product list at all.
    /// </summary>
    [ObservableProperty] private bool _hasTopProducts;
    /// <summary>
    /// True only when a list is present but empty, so the view can tell "not available" apart from
    /// "nothing sold".
    /// </summary>
    [ObservableProperty] private bool _topProductsEmpty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AlertsToggleText))]
    private bool _alertsExpanded;
    [ObservableProperty] private string? _alertsLine;

    public bool HasAlerts => Alerts.Count > 0;
    public string AlertsToggleText => AlertsExpanded ? "Uyarıları gizle" : "Tümünü göster";

    /// <summary>
    /// HasAlerts is computed, so its notification has to be raised by hand whenever Alerts is
    /// replaced.
    /// </summary>
    partial void OnAlertsChanged(IReadOnlyList<ExecAlertRow> value) => OnPropertyChanged(nameof(HasAlerts));

    [RelayCommand]
    private void ToggleAlerts() => AlertsExpanded = !AlertsExpanded;

    /// <summary>
    /// LoadedFilter is set only after the await completes, so a cancelled or failed call leaves the
    /// previous filter and data in place.
    /// </summary>
    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        var data = await Ctx.Api.GetExecSummaryAsync(filter, ct);
        LoadedFilter = filter;
        Apply(data);
    }

    public void Apply(ExecSummaryDto d)
    {
        Currency = d.Currency;
        Data = d;
        var c = d.Current; var p = d.Previous;

        // ── KPI kartları
        var cards = new List<ExecKpiCard>
        {
            Kpi("Net satış", M(c.NetSales), c.NetSales, p?.NetSales, hint: "KDV dahil"),
            Kpi("Adisyon", N(c.OrderCount), c.OrderCount, p?.OrderCount),
            Kpi("Ortalama adisyon", M(c.AverageTicket), c.AverageTicket, p?.AverageTicket),
            Kpi("Kişi başı", M(c.PerGuest), c.PerGuest, p?.PerGuest, hint: $"{N(c.GuestCount)} misafir"),
        };
        // Cleared on every Apply so a hint from an earlier load doesn't linger.
        CostHint = null;
        // Without cost access no gross-profit card is added, so the number of cards varies between
        // users.
        if (d.HasCostAccess)
        {
            // A card with a value needs both the HasCostData flag and a non-null GrossProfit.
            // Otherwise a muted placeholder card is shown instead.
            if (c.HasCostData && c.GrossProfit is { } gp)
                cards.Add(Kpi("Brüt kâr", M(gp), gp, p?.GrossProfit,
                    hint: c.MarginPercent is { } mp ? $"Marj {P(mp)}" : null));
            else
            {
                CostHint = "Maliyet için reçete girin";
                cards.Add(new ExecKpiCard("Brüt kâr", "—", null, ExecTone.Muted, "Maliyet için reçete girin"));
            }
        }
        // lowerBetter marks loss as a metric where a smaller value is the good direction for
        // Delta's trend and tone.
        cards.Add(Kpi("Kayıp", M(c.LossTotal), c.LossTotal, p?.LossTotal, lowerBetter: true,
            hint: "İkram + iptal + indirim"));
        // The range wraps at midnight: PeakHour 23 gives "23:00–00:00" because of (hr + 1) % 24.
        cards.Add(new ExecKpiCard("En yoğun saat",
            c.PeakHour is { } hr ? $"{hr:00}:00–{(hr + 1) % 24:00}:00" : "—",
            null, ExecTone.Neutral, c.PeakHour is { } ? $"{M(c.PeakHourSales)} · {N(c.PeakHourOrders)} adisyon" : null));
        // The largest payment by amount. An empty payment list gives null and the card shows "—".
        // The hint lists the second and third largest only when more than one payment exists.
        var top = d.Current.Payments.OrderByDescending(x => x.Amount).FirstOrDefault();
        cards.Add(new ExecKpiCard("Ödeme dağılımı", top is null ? "—" : P(top.SharePercent), top is null ? null : ExecReportTexts.PaymentName(top.Type), ExecTone.Neutral,
            d.Current.Payments.Count > 1 ? string.Join(" · ", d.Current.Payments.OrderByDescending(x => x.Amount).Skip(1).Take(2).Select(x => $"{ExecReportTexts.PaymentName(x.Type)} {P(x.SharePercent)}")) : null));
        Cards = cards;

        // ── Öngörü
        if (d.Forecast.Enough)
        {
            ForecastCards =
            [
                new ExecKpiCard("Bugün (tahmin)", M(d.Forecast.TodayForecast), null, ExecTone.Neutral, $"Şu an {M(d.Forecast.TodayActual)}"),
                new ExecKpiCard("Bu hafta (tahmin)", M(d.Forecast.WeekForecast), null, ExecTone.Neutral, $"Şu an {M(d.Forecast.WeekActual)}"),
                new ExecKpiCard("Bu ay (tahmin)", M(d.Forecast.MonthForecast), null, ExecTone.Neutral, $"Aralık {M(d.Forecast.MonthForecastLow)} – {M(d.Forecast.MonthForecastHigh)}"),
            ];
            // Method is shown only when the forecast has enough data; otherwise the reason text is
            // used.
            ForecastText = d.Forecast.Method;
        }
        else
        {
            ForecastCards = [];
            // Falls back to a fixed message when the server gives no reason.
            ForecastText = d.Forecast.InsufficientReason ?? "Öngörü için yeterli satış verisi yok.";
        }

        // ── Ana çizgi grafiği + önceki dönem üstüne
        var chart = new List<ChartSeries>
        {
            new("Bu dönem", d.Series.Select(x => x.NetSales).ToList()),
        };
        // The previous series is drawn only when supplied. It shares the x labels taken from the
        // current series.
        if (d.PreviousSeries is { } prev)
            chart.Add(new ChartSeries(d.PreviousLabel ?? "Önceki dönem", prev.Select(x => x.NetSales).ToList(), Muted: true));
        Series = chart;
        SeriesLabels = d.Series.Select(x => x.Label).ToList();
        // Uses EffectiveGranularity from the response, not the granularity asked for in the
        // filter.
        SeriesTitle = $"Net satış · {ReportPeriods.GranularityName(d.EffectiveGranularity).ToLower(Tr)}";

        // ── Saat × gün ısı haritası 7×24 Pazartesi-başlangıç ([W,H])
        var heat = new decimal[7, 24];
        // Cells absent from the DTO stay zero. A Weekday outside 0–6 or an Hour outside 0–23 would
        // throw IndexOutOfRangeException.
        foreach (var cell in d.Heatmap)
            heat[cell.Weekday, cell.Hour] = cell.NetSales;
        HeatValues = heat;

        // ── Alt barlar & ödeme dağılımı
        CategoryBars = [.. d.Categories.Take(8).Select(c => new ShareBarItem(c.Name, c.NetSales, M(c.NetSales), P(c.SharePercent)))];
        // The bar labels pass MealCardType as well, while the KPI card uses only the payment type.
        PaymentBars = [.. d.Current.Payments.OrderByDescending(x => x.Amount).Select(x => new ShareBarItem(
            ExecReportTexts.PaymentName(x.Type, x.MealCardType), x.Amount, M(x.Amount), P(x.SharePercent)))];
        PaymentSlices = PaymentDonut.Build(d.Current.Payments, M);
        PaymentTotalText = M(PaymentDonut.Total(d.Current.Payments));

        // ── En çok satanlar (ilk 5)
        HasTopProducts = d.TopProducts is not null;
        // Ranks are 1-based: the first entry is shown as "1. name".
        TopProductBars = [.. (d.TopProducts ?? []).Take(5).Select((t, i) => new ShareBarItem(
            $"{i + 1}. {t.Name}", t.NetSales, M(t.NetSales), $"{N(t.Quantity)} adet · {P(t.SharePercent)}"))];
        TopProductsEmpty = d.TopProducts is { Count: 0 };

        // ── Uyarılar: en yüksek önceliği şeritte göster, gezinme için ExecReportTab hedefi
        Alerts = [.. d.Alerts.Take(5).Select(a => new ExecAlertRow(
            a.Text, a.Severity switch { ExecAlertSeverity.Critical => ExecTone.Bad, ExecAlertSeverity.Warning => ExecTone.Warn, _ => ExecTone.Neutral },
            a.Target, a.Severity switch { ExecAlertSeverity.Critical => "Kritik", ExecAlertSeverity.Warning => "Uyarı", _ => "Bilgi" }))];
        // The headline picks the highest severity across all alerts, not just the five shown, and
        // the index keeps DTO order among ties. Example: [Warning A, Critical B, Critical C] gives
        // B.
        var firstAlert = d.Alerts
            .Select((a, i) => (a, i))
            .OrderByDescending(x => x.a.Severity)
            .ThenBy(x => x.i)
            .Select(x => x.a.Text)
            .FirstOrDefault();
        // The count is capped at 5 to match the number of rows built above.
        AlertsLine = ExecReportTexts.AlertsLine(Math.Min(d.Alerts.Count, 5), firstAlert);

        // HasData stays true even with zero orders, so the view can show its empty state instead
        // of nothing.
        IsEmpty = c.OrderCount == 0;
        HasData = true;
    }

    [RelayCommand]
    private void OpenAlert(ExecAlertRow? row)
    {
        // Rows without a Target are ignored, and nothing happens when no page has subscribed.
        if (row?.Target is { } tab)
            OpenTabRequested?.Invoke(tab);
    }

    /// <summary>
    /// Depends on Data having been set by an earlier Apply.
    /// </summary>
    public override byte[] BuildPdf(ExecPdfContext context) => ExecReportPdfs.Summary(Data!, context).Build();

    /// <summary>
    /// Shared helper: Delta derives the trend and tone from the current and previous values, and
    /// previous is null when the DTO has no previous period.
    /// </summary>
    internal static ExecKpiCard Kpi(string label, string value, decimal current, decimal? previous,
        bool lowerBetter = false, string? hint = null)
    {
        var (trend, tone) = ExecTabBase.Delta(current, previous, lowerBetter);
        return new ExecKpiCard(label, value, trend, tone, hint);
    }
}
