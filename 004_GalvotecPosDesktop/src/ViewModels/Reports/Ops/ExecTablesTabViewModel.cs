/*
 * Drives the tables tab of an executive report. It fetches a paged, sorted table report from the
 * API and turns it into KPI cards, grid rows, two ranking lists and a scaled floor plan of
 * heat-levelled tiles. LoadAsync is the entry point and stores the filter. Paging and sort changes
 * reuse that stored filter through ReloadAsync, which sends errors to the shared error handler.
 * Apply replaces all bound state and then raises change notices for the computed paging
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Reports.Executive;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvotec.Pos.Desktop.ViewModels.Reports.Ops;

public sealed partial class ExecTablesTabViewModel : ExecTabBase
{
    /// <summary>
    /// Sent to the API as the page size and used by PageCount to derive the number of pages.
    /// </summary>
    public const int PageSize = 20;

    /// <summary>
    /// The floor-plan scale leaves one tile width and height free, so tiles at the largest
    /// coordinates still fit inside the canvas.
    /// </summary>
    public const double CanvasWidth = 760;
    public const double CanvasHeight = 420;
    public const double TileWidth = 96;
    public const double TileHeight = 64;

    public ExecTablesTabViewModel(PageContext ctx, Services.ILicenseState? license = null) : base(ctx, license)
    {
        SortChoices =
        [
            new("revenue", "Ciro"),
            new("occupancy", "Doluluk"),
            new("sessions", "Oturum"),
            new("seat", "Oturma süresi"),
            new("name", "Ad"),
        ];
        // Set through the field, so OnSortChanged does not run and no reload starts during
        // construction.
        _sort = SortChoices[0];
    }

    public override ExecReportTab Key => ExecReportTab.Tables;
    public override string PdfTitle => "Masa Raporu";
    public override bool IsAvailable => base.IsAvailable && HasModule(LicensedModule.Tables);

    public IReadOnlyList<ExecChoice<string>> SortChoices { get; }

    [ObservableProperty] private ExecChoice<string> _sort = null!;
    [ObservableProperty] private TableReportDto? _data;
    [ObservableProperty] private IReadOnlyList<ExecKpiCard> _cards = [];
    [ObservableProperty] private IReadOnlyList<ExecTableRow> _rows = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _topRevenue = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _topOccupancy = [];
    [ObservableProperty] private IReadOnlyList<AreaRowDto> _areas = [];
    [ObservableProperty] private IReadOnlyList<ExecTableTile> _tiles = [];
    [ObservableProperty] private ExecTableTile? _selectedTile;
    [ObservableProperty] private int _page = 1;

    /// <summary>
    /// Example: TotalRows 45 gives 45 / 20 = 2.25, rounded up to 3 pages; 0 rows still gives 1.
    /// </summary>
    public int PageCount => Data is null ? 1 : System.Math.Max(1, (int)System.Math.Ceiling(Data.TotalRows / (double)PageSize));

    public string PageText => $"Sayfa {Page} / {PageCount}";
    public bool CanPrev => Page > 1;
    public bool CanNext => Page < PageCount;

    /// <summary>Seçili masa özeti.</summary>
    public string? SelectedText => SelectedTile is null ? null
        : $"{SelectedTile.Row.Name} ({SelectedTile.Row.AreaName}) · {SelectedTile.Row.SessionCount} oturum · {M(SelectedTile.Row.NetSales)} · ort. adisyon {M(SelectedTile.Row.AverageTicket)} · ort. oturma {Minutes(SelectedTile.Row.AverageSeatMinutes)} · doluluk {P(SelectedTile.Row.OccupancyPercent)}";

    /// <summary>Kanvas üzerindeki yoğunluk ölçeği: gerçek değer 0-4 tam sayı, maksimum göre oran.</summary>
    public static int HeatLevel(decimal net, decimal max)
    {
        // Any positive value gets at least level 1. Example: net 30 with max 100 gives 1.2,
        // rounded up to level 2.
        if (net <= 0 || max <= 0) return 0;
        return System.Math.Clamp((int)System.Math.Ceiling(net / max * 4m), 1, 4);
    }

    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        // Exceptions are not caught here. LoadedFilter is stored only after a successful fetch, so
        // a failed load keeps the earlier filter for paging.
        Page = 1;
        var data = await Ctx.Api.GetExecTablesAsync(filter, Sort.Value, 1, PageSize, ct);
        LoadedFilter = filter;
        Apply(data);
    }

    private async Task ReloadAsync()
    {
        var f = LoadedFilter;
        // Paging or sorting before the first successful load does nothing.
        if (f is null) return;
        try { Apply(await Ctx.Api.GetExecTablesAsync(f, Sort.Value, Page, PageSize)); }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(ExecTablesTabViewModel)); }
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        // The guard is needed because commands can run without checking CanNext, and Page would
        // otherwise pass PageCount.
        if (!CanNext) return Task.CompletedTask;
        Page++;
        return ReloadAsync();
    }

    [RelayCommand]
    private Task PrevPageAsync()
    {
        if (!CanPrev) return Task.CompletedTask;
        Page--;
        return ReloadAsync();
    }

    [RelayCommand]
    private void SelectTile(ExecTableTile tile) => SelectedTile = tile;

    partial void OnSortChanged(ExecChoice<string>? oldValue, ExecChoice<string> newValue)
    {
        // A null choice is rejected. Reassigning Sort runs this handler again with oldValue null,
        // so the early return below skips a reload.
        if (newValue is null)
        {
            Sort = oldValue ?? SortChoices[0];
            return;
        }
        if (oldValue is null) return;
        Page = 1;
        // Fire-and-forget is possible because ReloadAsync handles its own exceptions.
        _ = ReloadAsync();
    }

    /// <summary>
    /// SelectedText is computed, so the view learns of changes only through this notice.
    /// </summary>
    partial void OnSelectedTileChanged(ExecTableTile? value)
        => OnPropertyChanged(nameof(SelectedText));

    public void Apply(TableReportDto d)
    {
        Currency = d.Currency;
        Data = d;
        // The first entry of each top list feeds a KPI card; an empty list shows a dash and no
        // subtitle.
        var revenue = d.TopRevenue.FirstOrDefault();
        var occupancy = d.TopOccupancy.FirstOrDefault();
        Cards =
        [
            new ExecKpiCard("Toplam oturum", N(d.TotalSessions), null, ExecTone.Neutral, $"{d.TableCount} masa · açık {N(d.OpenHours)} saat"),
            new ExecKpiCard("Ortalama oturma", Minutes(d.AverageSeatMinutes), null, ExecTone.Neutral, null),
            new ExecKpiCard("En çok ciro", revenue?.Name ?? "—", null, ExecTone.Neutral, revenue is null ? null : M(revenue.NetSales)),
            new ExecKpiCard("En yüksek doluluk", occupancy?.Name ?? "—", null, ExecTone.Neutral, occupancy is null ? null : P(occupancy.OccupancyPercent)),
        ];

        Rows = d.Rows.Select(r => new ExecTableRow(r, r.Name, r.AreaName, N(r.SessionCount),
            M(r.NetSales), M(r.AverageTicket), Minutes(r.OccupiedMinutes),
            Minutes(r.AverageSeatMinutes), P(r.OccupancyPercent))).ToList();
        TopRevenue = d.TopRevenue.Select((r, i) => new ExecRankRow(i + 1, r.Name + " · " + r.AreaName, M(r.NetSales), $"{r.SessionCount} oturum")).ToList();
        TopOccupancy = d.TopOccupancy.Select((r, i) => new ExecRankRow(i + 1, r.Name + " · " + r.AreaName, P(r.OccupancyPercent), Minutes(r.OccupiedMinutes))).ToList();
        Areas = d.Areas;

        // Coordinates are shifted so the smallest X and Y sit at the origin. A span of at least 1
        // avoids division by zero when every table shares a coordinate. One scale serves both axes
        // to keep proportions. Example: X span 300 and Y span 100 give min(664 / 300, 356 / 100) ≈
        // 2.21.
        if (d.Layout.Count > 0)
        {
            double minX = d.Layout.Min(t => t.LayoutX);
            double minY = d.Layout.Min(t => t.LayoutY);
            var boundW = System.Math.Max(1d, d.Layout.Max(t => t.LayoutX) - minX);
            var boundH = System.Math.Max(1d, d.Layout.Max(t => t.LayoutY) - minY);
            var scale = System.Math.Min((CanvasWidth - TileWidth) / boundW, (CanvasHeight - TileHeight) / boundH);

            Tiles = d.Layout.Select(t => new ExecTableTile(t,
                (t.LayoutX - minX) * scale, (t.LayoutY - minY) * scale,
                TileWidth, TileHeight, HeatLevel(t.NetSales, d.MaxNetSales),
                t.Name, ChartValue(t.NetSales))).ToList();
        }
        else Tiles = [];

        // The tiles were rebuilt, so the old selection no longer matches any of them.
        SelectedTile = null;
        IsEmpty = d.TotalSessions == 0;
        HasData = true;

        // These properties depend on Data and Page but are not observable themselves.
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
    }

    /// <summary>
    /// Example: 2500 becomes 2.5, formatted with Tr, followed by " B ₺"; values below 1000 use M.
    /// </summary>
    private string ChartValue(decimal v) => v >= 1000 ? (v / 1000m).ToString("0.#", Tr) + " B ₺" : M(v);

    /// <summary>
    /// Requires that Apply has run, because Data is dereferenced with the null-forgiving operator.
    /// </summary>
    public override byte[] BuildPdf(ExecPdfContext context)
        => Domain.Pdf.ExecOpsPdfs.Tables(Data!, context).Build();
}
