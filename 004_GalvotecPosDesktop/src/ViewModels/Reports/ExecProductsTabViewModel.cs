/*
 * Turns the product-performance report into the lists the products tab shows: ranked top-five
 * rows, category share bars, four menu-engineering quadrants and a page counter. LoadAsync fetches
 * page 1 for a filter and remembers that filter. Later sort changes and page commands reuse the
 * stored filter through ReloadPageAsync. Both paths end in Apply, which replaces every display
 * list from the returned DTO. Apply then raises change notifications for the computed paging and
 * profit properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Views.Reports.Controls;

namespace Galvotec.Pos.Desktop.ViewModels.Reports;

// Ürün & Menü Performansı sekmesi — ürün bazlı en iyi/en kötü, kategori paylaşımı,
// Menü Mühendisliği sınıflandırması ve ürün sayfalaması (25/sayfa).

public sealed partial class ExecProductsTabViewModel : ExecTabBase
{
    /// <summary>
    /// Serves both as the request size for every fetch and as the divisor in PageCount, so the two
    /// always agree.
    /// </summary>
    public const int PageSize = 25;

    public override ExecReportTab Key => ExecReportTab.Products;
    public override string PdfTitle => "Ürün Performansı";

    /// <summary>
    /// The first entry, Revenue, becomes the default sort in the constructor, and its label comes
    /// from SortName.
    /// </summary>
    public IReadOnlyList<ExecChoice<ProductSort>> SortChoices { get; } =
        new[] { ProductSort.Revenue, ProductSort.Quantity, ProductSort.Profit,
         ProductSort.Margin, ProductSort.QuantityAscending, ProductSort.Name }
        .Select(s => new ExecChoice<ProductSort>(s, SortName(s)))
        .ToArray();

    public ExecProductsTabViewModel(PageContext ctx, Services.ILicenseState? license = null) : base(ctx, license)
    {
        // The previous value is null at this point, so OnSortChanged returns early and no request
        // is sent from the constructor.
        Sort = SortChoices[0];
    }

    /// <summary>Yüklenen sayfayı ekran listelerine çevirir.</summary>
    private void Apply(ProductPerformanceDto data)
    {
        Currency = data.Currency;
        Data = data;
        Page = data.Page;
        TopRevenue = TopRows(data.TopRevenue, r => M(r.NetSales), r => N(r.Quantity) + " adet");
        TopQuantity = TopRows(data.TopQuantity, r => N(r.Quantity), r => M(r.NetSales));
        // Without cost access the profit ranking stays empty. A row with no profit shows a dash,
        // and a row with no margin gets no detail.
        TopProfit = data.HasCostAccess ? TopRows(data.TopProfit, r => r.Profit is { } p ? M(p) : "—", r => r.MarginPercent is { } m ? P(m) : null) : [];
        Slowest = TopRows(data.Slowest, r => N(r.Quantity), r => M(r.NetSales));
        CategoryBars = data.Categories.Select(c => new ShareBarItem(c.Name, c.SharePercent, P(c.SharePercent), M(c.NetSales))).ToList();
        var me = data.MenuEngineering;
        // The four quadrants are built only when menu engineering is available. Otherwise the list
        // is empty and the note explains why.
        Quadrants = me.Available
            ?
            [
                Quadrant(MenuClass.Star, "Yıldız", "Çok satıyor, kârı yüksek", ExecTone.Good),
                Quadrant(MenuClass.Plowhorse, "Sadık", "Çok satıyor, kârı düşük", ExecTone.Warn),
                Quadrant(MenuClass.Puzzle, "Bilmece", "Az satıyor, kârı yüksek", ExecTone.Neutral),
                Quadrant(MenuClass.Dog, "Zayıf", "Az satıyor, kârı düşük", ExecTone.Bad),
            ]
            : [];
        MenuEngineeringNote = me.Available
            ? string.Format(Tr, "Popülerlik eşiği %{0:0.#} · ortalama birim kâr {1}", me.PopularityThresholdPercent, M(me.AverageUnitProfit))
            : me.UnavailableReason ?? "Menü mühendisliği için maliyet verisi gerekli.";
        // These properties are computed rather than generated, so they must be notified by hand
        // after Data and Page change, or the pager would show stale values.
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(ShowProfit));

        // Each quadrant lists the names of the classified products whose class matches, in DTO
        // order.
        ExecQuadrant Quadrant(MenuClass c, string title, string description, ExecTone tone) =>
            new(c, title, description, data.ClassifiedProducts.Where(p => p.Class == c).Select(p => p.Name).ToList(), tone);
    }

    [ObservableProperty] private ExecChoice<ProductSort> _sort = null!;

    [ObservableProperty] private ProductPerformanceDto? _data;
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _topRevenue = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _topQuantity = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _topProfit = [];
    [ObservableProperty] private IReadOnlyList<ExecRankRow> _slowest = [];
    [ObservableProperty] private IReadOnlyList<ShareBarItem> _categoryBars = [];
    [ObservableProperty] private IReadOnlyList<ExecQuadrant> _quadrants = [];
    [ObservableProperty] private string _menuEngineeringNote = "";
    [ObservableProperty] private int _page = 1;

    public bool ShowProfit => Data?.HasCostAccess == true;

    /// <summary>
    /// Keeps at most the first five rows in their given order, numbering ranks from 1. Detail is
    /// null when no selector is passed.
    /// </summary>
    internal static IReadOnlyList<ExecRankRow> TopRows(
        IEnumerable<ProductRowDto> rows, Func<ProductRowDto, string> value,
        Func<ProductRowDto, string?>? detail = null)
        => rows.Take(5).Select((r, i) => new ExecRankRow(i + 1, r.Name, value(r), detail?.Invoke(r)))
               .ToList();

    // Sekme/report API methods
    public override async Task LoadAsync(ExecReportFilter filter, CancellationToken ct)
    {
        // The page resets to 1 before the request, matching the page number that is sent.
        Page = 1;
        var data = await Ctx.Api.GetExecProductsAsync(filter, Sort.Value, 1, PageSize, ct);
        // Stored so that paging and sort changes can reload with the same filter.
        LoadedFilter = filter;
        Apply(data);
    }

    // Sayfa / sıralama ilk sayfaya döner; filtre aynı kalır.
    partial void OnSortChanged(ExecChoice<ProductSort>? oldValue, ExecChoice<ProductSort>? newValue)
    {
        // A null assignment is reverted to the previous or first choice. That reassignment
        // re-enters this method with a null old value and returns without reloading.
        if (newValue is null) { Sort = oldValue ?? SortChoices[0]; return; }
        if (oldValue is null) return;   // ilk dolum LoadAsync'in işi
        Page = 1;
        _ = ReloadPageAsync();
    }

    /// <summary>
    /// For example, 51 products gives ceil(51/25) = 3 pages, while 0 products still gives 1 page.
    /// </summary>
    public int PageCount => Data is null ? 1
        : Math.Max(1, (int)Math.Ceiling(Data.TotalProducts / (double)PageSize));

    public string PageText => $"Sayfa {Page} / {PageCount} · {Data?.TotalProducts ?? 0} ürün";
    public bool CanPrev => Page > 1;
    public bool CanNext => Page < PageCount;

    [RelayCommand]
    private Task NextPageAsync()
    {
        // Returns without changing the page when the command runs while disabled.
        if (!CanNext) return Task.CompletedTask;
        Page++;
        return ReloadPageAsync();
    }

    [RelayCommand]
    private Task PrevPageAsync()
    {
        if (!CanPrev) return Task.CompletedTask;
        Page--;
        return ReloadPageAsync();
    }

    public override byte[] BuildPdf(ExecPdfContext context) => ExecReportPdfs.Products(Data, context).Build();

    private async Task ReloadPageAsync()
    {
        var filter = LoadedFilter;
        // Before the first LoadAsync there is no filter, so sort or page changes fetch nothing.
        if (filter is null) return;
        try
        {
            var data = await Ctx.Api.GetExecProductsAsync(filter, Sort.Value, Page, PageSize, default);
            Apply(data);
        }
        catch (Exception ex) { await Ctx.Errors.HandleAsync(ex, nameof(ExecProductsTabViewModel)); }
    }

    /// <summary>
    /// The default arm covers Revenue and any other value, labelling them "Ciro".
    /// </summary>
    public static string SortName(ProductSort s) => s switch
    {
        ProductSort.Quantity => "Adet",
        ProductSort.Profit => "Kâr",
        ProductSort.Margin => "Marj",
        ProductSort.QuantityAscending => "En az satan",
        ProductSort.Name => "Ad",
        _ => "Ciro",
    };
}
