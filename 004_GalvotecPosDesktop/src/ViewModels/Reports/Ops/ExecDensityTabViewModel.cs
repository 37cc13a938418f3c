/*
 * Drives the density and staff-planning report tab. LoadAsync fetches the report and records the
 * filter, and Apply then fills the KPI cards, rank lists, gap texts and the staff grid before
 * calling BuildHeat. Apply and BuildHeat share the _firstSlot/_lastSlot window, so Apply must set
 * it before either of them uses it. Changing Metric rebuilds only the heat matrix from the stored
 * Data. SaveRulesAsync stores the four staffing rules, then reloads with LoadedFilter and applies
 * the result again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

/// <summary>Yoğunluk ve Personel Planlama sekmesi — 48 yarım saatlik dilim × hafta günü ısı haritası ile personel önerisi.</summary>
public sealed partial class ExecDensityTabViewModel : ExecTabBase
{
    public ExecDensityTabViewModel(PageContext ctx, ILicenseState? license = null) : base(ctx, license)
    {
        MetricChoices = new[]
        {
            new ExecChoice<DensityMetric>(DensityMetric.OccupiedTables,   "Dolu masa (ort.)"),
            new ExecChoice<DensityMetric>(DensityMetric.OrdersPerHour,    "Saatlik adisyon"),
            new ExecChoice<DensityMetric>(DensityMetric.NetSales,         "Ciro"),
            new ExecChoice<DensityMetric>(DensityMetric.OccupancyPercent, "Doluluk %"),
        };
        // Assigning the backing field rather than Metric skips the generated OnMetricChanged hook;
        // Data is still null here anyway.
        _metric = MetricChoices[0];
    }

    public override ExecReportTab Key => ExecReportTab.Density;
    public override string PdfTitle => "Yoğunluk ve Personel Planlama";
    public override bool SupportsCompare => false;

    public IReadOnlyList<ExecChoice<DensityMetric>> MetricChoices { get; }

    [ObservableProperty] private ExecChoice<DensityMetric> _metric;

    [ObservableProperty] private DensityReportDto? _data;
    [ObservableProperty] private IReadOnlyList<ExecKpiCard> _cards = [];

    // ---- Isı haritası ---------------------------------------------------

    [ObservableProperty] private decimal[,]? _heatValues;
    [ObservableProperty] private IReadOnlyList<string> _rowLabels = [];
    [ObservableProperty] private IReadOnlyList<string> _columnLabels = [];

    // ---- Sıralamalar ve personel ---------------------------------------

    [ObservableProperty] private IReadOnlyList<ExecRankRow> _busiest = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _quietest = [];
    [ObservableProperty] private IReadOnlyList<string> _gaps = [];
    [ObservableProperty] private IReadOnlyList<ExecStaffDayRow> _staffGrid = [];
    [ObservableProperty] private string _kitchenNote = "";

    /// <summary>Isı haritasında gösterilen dilim aralığı (hafif bir pencere — boş dilimler kırpılır).</summary>
    private int _firstSlot, _lastSlot;

    // ---- Kurallar ------------------------------------------------------

    [ObservableProperty] private int _maxTablesPerWaiter = 6;
    [ObservableProperty] private int _maxOrdersPerCashierHour = 40;
    [ObservableProperty] private int _minWaiters = 1;
    [ObservableProperty] private int _minCashiers = 1;
    [ObservableProperty] private string? _rulesMessage;

    /// <summary>
    /// LoadedFilter is set only after the fetch returns, so a failed or cancelled call keeps the
    /// previous filter for SaveRulesAsync to reload.
    /// </summary>
    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        var data = await Ctx.Api.GetExecDensityAsync(filter, ct);
        LoadedFilter = filter;
        Apply(data);
    }

    /// <summary>
    /// Count metrics are cast to decimal so one matrix type serves every metric; OccupiedTables and
    /// any unlisted value fall through to average occupied tables.
    /// </summary>
    public static decimal MetricValue(DensityCellDto c, DensityMetric m) => m switch
    {
        DensityMetric.OrdersPerHour    => (decimal)c.OrdersPerHour,
        DensityMetric.NetSales         => c.NetSales,
        DensityMetric.OccupancyPercent => c.OccupancyPercent,
        _                              => (decimal)c.AvgOccupiedTables,
    };

    /// <summary>Metrik değiştiğinde ısı haritasını yeniden üretir.</summary>
    partial void OnMetricChanged(ExecChoice<DensityMetric> oldValue, ExecChoice<DensityMetric> newValue)
    {
        // A null selection is put back to the previous choice or the first one; that assignment
        // re-enters this handler with a non-null value, which then does the rebuild.
        if (newValue is null) { Metric = oldValue ?? MetricChoices[0]; return; }
        // Only the heat map depends on the metric, so cards and the staff grid are left as they
        // are.
        if (Data is not null) BuildHeat(Data);
    }

    public void Apply(DensityReportDto d)
    {
        Currency = d.Currency;
        Data = d;

        MaxTablesPerWaiter = d.Rules.MaxTablesPerWaiter;
        MaxOrdersPerCashierHour = d.Rules.MaxOrdersPerCashierHour;
        MinWaiters = d.Rules.MinWaiters;
        MinCashiers = d.Rules.MinCashiers;

        // A cell counts as active if it has orders or occupied tables, and the window spans the
        // lowest to highest active slot. For example, active slots 20 and 45 give 26 columns. With
        // no activity the window falls back to 16..47, which the column labels show as 08 through
        // 23.
        var active = d.Cells.Where(c => c.OrdersPerHour > 0 || c.AvgOccupiedTables > 0).ToList();
        _firstSlot = active.Count == 0 ? 16 : active.Min(c => c.Slot);
        _lastSlot = active.Count == 0 ? 47 : active.Max(c => c.Slot);

        // DefaultIfEmpty(0) keeps Average from throwing when no cell has prep times; the value is
        // shown only when HasKitchenTiming is set.
        var kitchenAvg = d.Cells.Where(c => c.AvgPrepMinutes.HasValue).Select(c => c.AvgPrepMinutes!.Value).DefaultIfEmpty(0).Average();

        // The peak-occupancy card uses 0 for an empty cell list because Max would throw. The
        // kitchen card sums KitchenLines × Samples per cell to get a period total.
        Cards =
        [
            new ExecKpiCard("Dolu masa (tepe ort.)", N(d.PeakAvgOccupiedTables), null, ExecTone.Good, $"En yüksek anlık {d.PeakOccupiedTables} / {d.TotalTables} masa"),
            new ExecKpiCard("Tepe doluluk", P(d.Cells.Count == 0 ? 0 : d.Cells.Max(c => c.OccupancyPercent)), null, ExecTone.Neutral, null),
            new ExecKpiCard("Al götür", N(d.TotalTakeAway), null, ExecTone.Neutral, "Toplam adet"),
            new ExecKpiCard("Paket servis", N(d.TotalDelivery), null, ExecTone.Neutral, "Toplam adet (kanallar dahil)"),
            new ExecKpiCard("Mutfağa giden satır", N(d.Cells.Sum(c => (double)(c.KitchenLines * c.Samples))), null, ExecTone.Neutral, "Dönem toplamı"),
        ];

        KitchenNote = d.HasKitchenTiming
            ? $"Ortalama hazırlık süresi {kitchenAvg:0.#} dk"
            : "Mutfak süre verisi yok";

        // Rank numbers start at 1 in the order the report returns.
        Busiest = d.Busiest.Select((b, i) => new ExecRankRow(i + 1, b.Label, N(b.AvgOccupiedTables) + " masa", $"{N(b.OrdersPerHour)} adisyon/saat · {M(b.NetSales)}")).ToList();
        Quietest = d.Quietest.Select((b, i) => new ExecRankRow(i + 1, b.Label, N(b.AvgOccupiedTables) + " masa", $"{N(b.OrdersPerHour)} adisyon/saat · {M(b.NetSales)}")).ToList();
        Gaps = d.Gaps.Select(g => g.Text).ToList();

        // Builds one row per weekday in ascending order, limited to the same slot window as the
        // heat map so the grid lines up with its columns.
        StaffGrid = d.Cells.GroupBy(c => c.Weekday).OrderBy(g => g.Key).Select(g => new ExecStaffDayRow(
            StaffingPlanner.WeekdayNames[g.Key],
            g.Where(c => c.Slot >= _firstSlot && c.Slot <= _lastSlot).OrderBy(c => c.Slot).Select(c =>
            {
                var rec = StaffingPlanner.RecommendedStaff(c.RecommendedWaiters, c.RecommendedCashiers);
                // A positive gap means understaffed (Bad), a negative one overstaffed (Warn), and
                // zero is Good.
                var tone = c.GapStaff > 0 ? ExecTone.Bad : c.GapStaff < 0 ? ExecTone.Warn : ExecTone.Good;
                // "·" marks a slot with nothing recommended and nobody working; otherwise the cell
                // shows "+n", the negative number, or ✓.
                var txt = rec == 0 && c.ActualStaff == 0 ? "·" : c.GapStaff > 0 ? $"+{c.GapStaff}" : c.GapStaff < 0 ? c.GapStaff.ToString(Tr) : "✓";
                var tip = $"{StaffingPlanner.SlotLabel(c.Slot)} · önerilen {rec}, çalışan ort. {c.ActualStaff:0.#}";
                return new ExecStaffCell(c.Slot, txt, tip, tone);
            }).ToList())).ToList();

        BuildHeat(d);

        // HasData is true even for an empty report, so the view can tell "loaded but empty" apart
        // from "not loaded".
        IsEmpty = active.Count == 0;
        HasData = true;
        // CanEditRules is a computed property with no generated notification, so it is raised by
        // hand.
        OnPropertyChanged(nameof(CanEditRules));
    }

    private void BuildHeat(DensityReportDto d)
    {
        // Rows are the distinct weekdays present, sorted, and each cell finds its row through
        // IndexOf. Width is at least 1. If two cells share a weekday and slot, the later one
        // overwrites the earlier.
        var weekdays = d.Cells.Select(c => c.Weekday).Distinct().OrderBy(x => x).ToList();
        var cols = _lastSlot - _firstSlot + 1;
        var arr = new decimal[weekdays.Count, System.Math.Max(1, cols)];

        foreach (var c in d.Cells.Where(c => c.Slot >= _firstSlot && c.Slot <= _lastSlot))
            arr[weekdays.IndexOf(c.Weekday), c.Slot - _firstSlot] = MetricValue(c, Metric.Value);

        RowLabels = weekdays.Select(w => ExecSummaryTabViewModel.WeekdayShort[w]).ToList();
        // Only even slots get a label, the hour s/2: slot 18 gives "09" and slot 19 gives an empty
        // string.
        ColumnLabels = Enumerable.Range(_firstSlot, System.Math.Max(1, cols))
            .Select(s => s % 2 == 0 ? (s / 2).ToString("00") : "")
            .ToList();
        HeatValues = arr;
    }

    /// <summary>Yönetici kurallarının varsayılan düzenleme hakkı — lisans + finans yazma izni.</summary>
    public bool CanEditRules => Ctx.Session.Has(Contracts.Permission.ManageSettings) && (License?.CanManage ?? true);

    /// <summary>
    /// Editing needs the ManageSettings permission, and the license must allow managing when a
    /// license state was passed in; with no license object only the permission is checked.
    /// </summary>
    [RelayCommand]
    private async Task SaveRulesAsync()
    {
        if (!CanEditRules) return;
        try
        {
            // The current settings are read first so CashDifferenceThreshold, which this tab does
            // not edit, is written back unchanged.
            var settings = await Ctx.Api.GetExecReportSettingsAsync();
            await Ctx.Api.SaveExecReportSettingsAsync(new ExecReportSettingsRequest
            {
                MaxTablesPerWaiter = MaxTablesPerWaiter,
                MaxOrdersPerCashierHour = MaxOrdersPerCashierHour,
                MinWaiters = MinWaiters,
                MinCashiers = MinCashiers,
                CashDifferenceThreshold = settings.CashDifferenceThreshold,
            });
            // The message is set before the reload, so it stays shown even if the reload then
            // fails into the catch.
            RulesMessage = "Kurallar kaydedildi.";
            var filter = LoadedFilter;
            if (filter is not null)
            {
                // The reload passes no cancellation token and reuses the filter of the last
                // successful load.
                var d = await Ctx.Api.GetExecDensityAsync(filter);
                Apply(d);
            }
        }
        catch (System.Exception ex)
        {
            // A failure at any step, whether reading, saving or reloading, goes to the shared
            // error handler instead of propagating.
            await Ctx.Errors.HandleAsync(ex, nameof(ExecDensityTabViewModel));
        }
    }

    /// <summary>
    /// The PDF is built from whatever report Apply last stored in Data.
    /// </summary>
    public override byte[] BuildPdf(ExecPdfContext context) => Desktop.Domain.Pdf.ExecOpsPdfs.Density(Data, context).Build();
}
