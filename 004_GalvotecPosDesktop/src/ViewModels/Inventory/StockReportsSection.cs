/*
 * Drives the inventory reports section. Filter state (date range, item, warehouse, movement type,
 * page) feeds LoadTabAsync, which calls one API report for the selected tab and maps the result
 * into row lists plus a one-line TotalsText summary. LoadAsync fills the item and warehouse choice
 * lists once from Catalog, selects the "all" entries, then loads the current tab. Changing the tab
 * clears the totals and reloads only after the section has loaded, and cost tabs stop before any
 * request when access lacks cost-report permission. Chain verification stores its result in Chain,
 * and CurrentTable turns whatever the current tab holds into a CSV or Excel export.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>«Raporlar»ın canlı gövdesi: hareket listesi (filtreli, sayfalı),
/// rapor sekmeleri (fire/sayım farkı, ürün kârlılığı, tedarikçi alışları,
/// reçete maliyetleri) ve zincir bütünlüğü. Maliyet/kâr sekmeleri maliyet
/// raporu izniyle kapılanır.</summary>
public sealed partial class StockReportsSection : StockSection
{
    public StockReportsSection(InventoryContext c)
        : base(StockSectionKind.Reports, Strings.Stk_SecReports, "\uE9D2", c) { }

    [ObservableProperty] private StockReportTab _tab;
    /// <summary>
    /// From defaults to six days before To's default of today. Both are converted to DateOnly and
    /// checked in Range before any report request.
    /// </summary>
    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-6);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    /// <summary>
    /// Null until a tab has loaded. OnTabChanged resets it so one tab's totals never show under
    /// another tab.
    /// </summary>
    [ObservableProperty] private string? _totalsText;

    /// <summary>Kalem/depo ComboBox seçenekleri (Tüm seçeneği = null Değer).</summary>
    public List<Choice<Guid?>> ItemChoices { get; } = [];

    /// <summary>
    /// Filled once in LoadAsync. Entry 0 carries a null Value, which is passed to the API as "no
    /// warehouse filter".
    /// </summary>
    public List<Choice<Guid?>> WarehouseChoices { get; } = [];
    /// <summary>
    /// Built per instance with a null "all types" entry prepended before every enum value, so index
    /// 0 is always the unfiltered default that LoadAsync selects.
    /// </summary>
    public IReadOnlyList<Choice<StockMovementType?>> TypeChoices { get; } =
        Enum.GetValues<StockMovementType>()
            .Select(t => new Choice<StockMovementType?>(t, StockTexts.Of(t)))
            .Prepend(new Choice<StockMovementType?>(null, Strings.Rpt_AllMovementTypes))
            .ToList();

    [ObservableProperty] private Choice<Guid?>? _item;
    [ObservableProperty] private Choice<Guid?>? _warehouse;
    [ObservableProperty] private Choice<StockMovementType?>? _movementType;
    /// <summary>
    /// One-based page number, used only by the movements query. ShowAsync resets it to 1 and the
    /// paging commands step it.
    /// </summary>
    [ObservableProperty] private int _page = 1;
    /// <summary>
    /// Taken from the last movements response and checked by NextPageAsync before it advances.
    /// </summary>
    [ObservableProperty] private bool _hasNext;

    [ObservableProperty] private IReadOnlyList<MovementRow> _movements = Array.Empty<MovementRow>();
    [ObservableProperty] private StockChainVerifyDto? _chain;
    [ObservableProperty] private IReadOnlyList<VarianceRow> _variance = Array.Empty<VarianceRow>();
    [ObservableProperty] private IReadOnlyList<RecipeCostRow> _recipeCosts = Array.Empty<RecipeCostRow>();
    [ObservableProperty] private IReadOnlyList<InfoRow> _profitRows = Array.Empty<InfoRow>();
    /// <summary>
    /// Profitability and Purchases keep the whole response because CurrentTable reads their
    /// Products and Suppliers lists for export.
    /// </summary>
    [ObservableProperty] private ProfitabilityReportDto? _profitability;
    [ObservableProperty] private SupplierPurchaseReportDto? _purchases;

    /// <summary>Maliyet sekmelerinde maliyet raporu izni yoksa kilit panosu
    /// gösterilir; veri istenmez.</summary>
    public bool IsCostTab => Tab is StockReportTab.Variance or StockReportTab.RecipeCosts
        or StockReportTab.Profitability;

    /// <summary>
    /// A computed property with no notification of its own. OnTabChanged and OnAccessChanged raise
    /// it, since either the tab or the permission can flip it.
    /// </summary>
    public bool NeedsCostPermission => IsCostTab && !Access.CanSeeCostReports;

    /// <summary>Zincir sonucunun görünür metni ("Zincir bütünlüğü: geçerli,
    /// 12.483 belge incelendi" / "kırılma noktası #1842").</summary>
    public string ChainText => Chain is null ? Strings.Rpt_ChainUnknown
        : Chain.IsValid ? string.Format(Strings.Rpt_ChainOk, Chain.CheckedCount.ToString("N0", Money.Turkish))
        : string.Format(Strings.Rpt_ChainBroken, Chain.BrokenAtSequence);

    /// <summary>Zincir durumu rozeti: null = henüz doğrulanmadı.</summary>
    public bool? ChainOk => Chain?.IsValid;

    /// <summary>
    /// ChainText and ChainOk are derived from Chain, so the UI only refreshes them when they are
    /// raised here.
    /// </summary>
    partial void OnChainChanged(StockChainVerifyDto? value)
    {
        OnPropertyChanged(nameof(ChainText));
        OnPropertyChanged(nameof(ChainOk));
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // The empty-list guard makes the fill run once per instance. Later loads keep the user's
        // selections, and the item and warehouse lists are not rebuilt from Catalog.
        if (ItemChoices.Count == 0)
        {
            ItemChoices.Add(new Choice<Guid?>(null, Strings.Rpt_AllItems));
            ItemChoices.AddRange(Catalog.Items.Select(i => new Choice<Guid?>(i.Id, i.Name)));
            WarehouseChoices.Add(new Choice<Guid?>(null, Strings.Stk_AllWarehouses));
            WarehouseChoices.AddRange(Catalog.Warehouses.Select(w => new Choice<Guid?>(w.Id, w.Name)));
            // Select the null-valued "all" entries so the first query is unfiltered.
            Item = ItemChoices[0];
            Warehouse = WarehouseChoices[0];
            MovementType = TypeChoices[0];
        }
        await LoadTabAsync(ct);
    }
    partial void OnTabChanged(StockReportTab value)
    {
        OnPropertyChanged(nameof(IsCostTab));
        OnPropertyChanged(nameof(NeedsCostPermission));
        TotalsText = null; // yanıltacak net/KDV/toplam anını temizle
        // Before the first load, LoadAsync fetches the tab itself, so the guard avoids a duplicate
        // request. The task from C.Run is discarded.
        if (IsLoaded) _ = C.Run(LoadTabAsync);
    }
    /// <summary>
    /// A permission change can lock or unlock the current cost tab.
    /// </summary>
    protected override void OnAccessChanged() => OnPropertyChanged(nameof(NeedsCostPermission));

    /// <summary>
    /// Drops the time of day from the pickers. On a validation error it reports through Error and
    /// returns null, and LoadTabAsync then skips the request.
    /// </summary>
    internal (DateOnly From, DateOnly To)? Range()
    {
        var f = DateOnly.FromDateTime(From);
        var t = DateOnly.FromDateTime(To);
        var err = ReportRange.Validate(f, t);
        if (err is not null) { Error(err); return null; }
        return (f, t);
    }

    private async Task LoadTabAsync(CancellationToken ct)
    {
        // Food-cost percentage threshold for highlighting: 40.0 is not flagged, 40.1 is.
        const int warnPct = 40;
        if (NeedsCostPermission) return; // kilit panosu, veri istenmez
        // The range is validated for every tab, including RecipeCosts, which ignores it. An
        // invalid range therefore blocks that tab as well.
        var range = Range();
        if (range is null) return;
        var (f, t) = range.Value;
        // Clear any earlier message before fetching.
        Message = null;
        switch (Tab)
        {
            case StockReportTab.Movements:
                // Fixed page size of 100. Null filter values come from the "all" choices.
                var m = await Ctx.Api.GetStockMovementsAsync(new StockMovementQuery(Item?.Value, Warehouse?.Value,
                    MovementType?.Value, f, t, Page: Page, PageSize: 100), ct);
                Movements = m.Items.Select(x => new MovementRow(x)).ToList();
                HasNext = m.HasNext;
                // Math.Max keeps an empty result at "page 1 of 1" instead of "of 0".
                TotalsText = string.Format(Strings.Rpt_MovementsTotal, m.TotalCount, m.Page, Math.Max(1, m.TotalPages));
                break;
            case StockReportTab.Variance:
                // Only the warehouse filter applies here; the item and movement-type filters are
                // not sent.
                var v = await Ctx.Api.GetVarianceReportAsync(f, t, Warehouse?.Value, ct);
                Variance = v.Lines.Select(l => new VarianceRow(l)).ToList();
                TotalsText = string.Format(Strings.Rpt_VarianceTotal, Money.Format(v.TheoreticalValue), Money.Format(v.WasteValue), Money.Format(v.CountAdjustmentValue));
                break;
            case StockReportTab.RecipeCosts:
                var rc = await Ctx.Api.GetRecipeCostReportAsync(ct);
                // Highest food cost comes first. A null percentage sorts as -1, so for example 35,
                // 28, then rows without a percentage.
                RecipeCosts = rc.Items.Select(i => new RecipeCostRow(i))
                    .OrderByDescending(r => r.Dto.FoodCostPercent ?? -1).ToList();
                // The average covers only items with a recipe. The ! assumes each of them carries
                // a percentage, because a null would throw. With no recipe items, a dash is shown
                // instead.
                var withRecipe = rc.Items.Where(i => i.HasRecipe).ToList();
                TotalsText = string.Format(Strings.Rpt_RecipeCostTotal, withRecipe.Count,
                    rc.Items.Count(i => !i.HasRecipe),
                    withRecipe.Count == 0 ? "—" : "%" + withRecipe.Average(i => i.FoodCostPercent!.Value).ToString("0.0", Money.Turkish));
                break;
            case StockReportTab.Profitability:
                var p = await Ctx.Api.GetProfitabilityReportAsync(f, t, ct);
                Profitability = p;
                // The third argument flags a row: negative gross profit, or food cost above
                // warnPct. A null FoodCostPercent compares as false, so it is not flagged.
                ProfitRows =
                [
                    new(Strings.Rpt_RevenueNet, Money.Format(p.RevenueNet)),
                    new(Strings.Rpt_CostOfSales, Money.Format(p.CostOfSales)),
                    new(Strings.Rpt_CompCost, Money.Format(p.CompCost)),
                    new(Strings.Rpt_GrossProfit, Money.Format(p.GrossProfit), p.GrossProfit < 0),
                    new(Strings.Rpt_FoodCost, p.FoodCostPercent is {} fp ? "%" + fp.ToString("0.0", Money.Turkish) : "—",
                        p.FoodCostPercent > warnPct),
                    new(Strings.Rpt_WasteSeparate, Money.Format(p.WasteCost)),
                ];
                // The period shown comes from the response dates, formatted day.month.year in
                // Turkish culture, followed by the product count.
                TotalsText = string.Format(Strings.Rpt_ProfitTotal, p.From.ToString("dd.MM.yyyy", Money.Turkish),
                    p.To.ToString("dd.MM.yyyy", Money.Turkish), p.Products.Count);
                break;
            case StockReportTab.Purchases:
                // Purchase totals are for the range only. Net, VAT and gross are taken from the
                // response, not summed here.
                var sp = await Ctx.Api.GetPurchaseReportAsync(f, t, ct: ct);
                Purchases = sp;
                TotalsText = string.Format(Strings.Doc_TotalsVat, Money.Format(sp.NetTotal), Money.Format(sp.VatTotal), Money.Format(sp.GrossTotal));
                break;
        }
    }

    /// <summary>
    /// A fresh search always starts at the first page so changed filters don't land on a stale page
    /// number.
    /// </summary>
    [RelayCommand] private Task ShowAsync() { Page = 1; return C.Run(LoadTabAsync); }
    /// <summary>
    /// Does nothing when the last response reported no further page.
    /// </summary>
    [RelayCommand] private Task NextPageAsync() { if (!HasNext) return Task.CompletedTask; Page++; return C.Run(LoadTabAsync); }
    /// <summary>
    /// Page never drops below 1.
    /// </summary>
    [RelayCommand] private Task PrevPageAsync() { if (Page <= 1) return Task.CompletedTask; Page--; return C.Run(LoadTabAsync); }
    /// <summary>
    /// Verification does not depend on the tab or the date range. Its result drives ChainText and
    /// ChainOk through OnChainChanged.
    /// </summary>
    [RelayCommand] private Task VerifyChainAsync() => C.Run(async ct => Chain = await Ctx.Api.VerifyStockChainAsync(ct));

    /// <summary>
    /// Setting Tab runs OnTabChanged, which reloads once the section is loaded.
    /// </summary>
    [RelayCommand] private void SelectTab(StockReportTab tab) => Tab = tab;

    /// <summary>Geçerli sekmenin dışa aktarım tablosu (kolon + satır) — her
    /// sekmenin kendi şekli; kullanıcının gördüğü ızgaradan bire bir.</summary>
    internal ExportTable? CurrentTable() => Tab switch
    {
        StockReportTab.Movements => new(Strings.Rpt_TabMovements,
            ["Sıra", Strings.Rpt_ColWhen, Strings.Rpt_ColType, Strings.Stk_ColItem, Strings.Doc_Warehouse,
                Strings.Stk_ColQuantity, Strings.Stk_ColUnit, Strings.Stk_ColAvgCost, Strings.Stk_ColValue, Strings.Rpt_ColReference, Strings.Rpt_ColUser],
            Movements.Select(m => (IReadOnlyList<object?>)[m.Dto.Sequence, m.Dto.OccurredAt, m.TypeText,
                m.Dto.StockItemName, m.Dto.WarehouseName, m.Dto.Quantity, Galvotec.Pos.Desktop.Domain.StockUnits.Label(m.Dto.Unit),
                m.Dto.UnitCost, m.Dto.TotalCost, m.Reference, m.Dto.UserName]).ToList()),
        StockReportTab.Variance => new(Strings.Rpt_TabVariance,
            [Strings.Stk_ColItem, Strings.Stk_ColUnit, Strings.Rpt_ColTheoretical, Strings.Rpt_ColTheoreticalValue,
                Strings.Rpt_ColComp, Strings.Rpt_ColWaste, Strings.Rpt_ColAdjustment, Strings.Rpt_ColAdjustmentValue, Strings.Rpt_ColVariance],
            Variance.Select(v => (IReadOnlyList<object?>)[v.Dto.Name, Galvotec.Pos.Desktop.Domain.StockUnits.Label(v.Dto.Unit), v.Dto.TheoreticalQuantity,
                v.Dto.TheoreticalValue, v.Dto.CompQuantity, v.Dto.WasteQuantity + v.Dto.VoidWasteQuantity,
                v.Dto.CountAdjustmentQuantity, v.Dto.CountAdjustmentValue, v.Dto.VariancePercent]).ToList()),
        StockReportTab.RecipeCosts => new(Strings.Rpt_TabRecipeCosts,
            [Strings.Rpt_ColProduct, Strings.Rpt_ColCategory, Strings.Rpt_ColPriceGross, Strings.Rpt_ColPriceNet,
                Strings.Rpt_ColRecipeCost, Strings.Rpt_ColProfit, Strings.Rpt_ColFoodCost, Strings.Rpt_ColMargin],
            RecipeCosts.Select(r => (IReadOnlyList<object?>)[r.Name, r.Dto.CategoryName, r.Dto.SalePriceGross,
                r.Dto.SalePriceNet, r.Dto.HasRecipe ? r.Dto.RecipeCost : null, r.Dto.HasRecipe ? r.Dto.GrossProfit : null,
                r.Dto.FoodCostPercent, r.Dto.MarginPercent]).ToList()),
        StockReportTab.Profitability when Profitability is { } p => new(Strings.Rpt_TabProfitability,
            [Strings.Rpt_ColProduct, Strings.Stk_ColQuantity, Strings.Rpt_ColRevenueGross, Strings.Rpt_RevenueNet,
                Strings.Rpt_CostOfSales, Strings.Rpt_GrossProfit, Strings.Rpt_ColFoodCost],
            p.Products.Select(x => (IReadOnlyList<object?>)[x.ProductName, x.Quantity, x.RevenueGross,
                x.RevenueNet, x.CostOfSales, x.GrossProfit, x.FoodCostPercent]).ToList()),
        StockReportTab.Purchases when Purchases is { } sp => new(Strings.Rpt_TabPurchases,
            [Strings.Doc_Supplier, Strings.Rpt_ColDocuments, Strings.Rpt_ColNet, Strings.Rpt_ColVat,
                Strings.Rpt_ColGross, Strings.Rpt_ColReturns],
            sp.Suppliers.Select(s => (IReadOnlyList<object?>)[s.SupplierName, s.DocumentCount, s.NetTotal,
                s.VatTotal, s.GrossTotal, s.ReturnNetTotal]).ToList()),
        _ => null,
    };

    /// <summary>
    /// CurrentTable is null for Profitability or Purchases before their data has loaded, so export
    /// does nothing then. The flag picks Excel when true and CSV when false. In the variance
    /// export, waste and void-waste quantities are merged into one column.
    /// </summary>
    [RelayCommand] private Task ExportCsvAsync() => CurrentTable() is { } table ? ExportAsync(table, false) : Task.CompletedTask;
    [RelayCommand] private Task ExportExcelAsync() => CurrentTable() is { } table ? ExportAsync(table, true) : Task.CompletedTask;
}
