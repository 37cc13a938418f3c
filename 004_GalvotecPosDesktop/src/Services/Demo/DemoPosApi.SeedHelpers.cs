using System.Runtime.InteropServices;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;
using DemoRecipeEntry = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.RecipeState;
using DemoLine = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockItem;
using DemoMoveLine = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.DemoStockDocumentLine;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>Ağdan bağımsız tanıtım sürümü için sahte (in-memory) POS API'si.</summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private SupplierDto DemoSupplier(string name, string? taxNo, string phone, string note, ref SeedRefs refs)
    {
        var s = new SupplierDto(Guid.NewGuid(), name, taxNo, FormatPhone(phone), note, true);
        _suppliers[s.Id] = (s, phone);
        return s;
    }

    private DemoLine DemoItem(string name, string group, StockUnit unit, decimal? criticalLevel, decimal unitCost,
        WarehouseDto warehouse,
        [Optional, DefaultParameterValue(false)] bool dailyStockAllowed,
        [Optional, DefaultParameterValue(null)] string? code,
        [Optional, DefaultParameterValue(null)] string? barcode,
        [Optional, DefaultParameterValue(StockItemKind.RawMaterial)] StockItemKind kind,
        (string display, decimal factor)[] conv, ref SeedRefs refs)
    {
        var it = new DemoLine { Id = Guid.NewGuid(), Name = name, Group = group, Unit = unit,
            CriticalLevel = criticalLevel, AverageCost = unitCost, LastCost = unitCost,
            DefaultWarehouseId = warehouse.Id, DailyStockAllowed = dailyStockAllowed,
            Code = code, Barcode = barcode, Kind = kind,
            Conversions = conv.Select(c => new StockItemConversionDto(Guid.NewGuid(), c.display, c.factor)).ToList() };
        _stockItems[it.Id] = it;
        return it;
    }

    private DemoStockDocument DemoPurchase(SupplierDto supplier, string no, int offset, (DemoLine item, decimal qty, decimal unitCost, decimal taxRate, int? batchExpiryOffset, string? batch)[] lines, ref SeedRefs refs)
    {
        var doc = new DemoStockDocument
        {
            Type = StockDocumentType.Purchase,
            Number = NextDocumentNumber(StockDocumentType.Purchase),
            DayDate = _today.AddDays(-offset),
            PostedAt = DateTimeOffset.Now.AddDays(-offset),
            ResponsibleUser = BranchConfig.DemoSalesAgent,
            DestinationWarehouseId = refs.kitchen.Id,
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            DocumentNo = no,
            DueDate = _today.AddDays(-offset),
        };
        foreach (var l in lines)
        {
            // Net is rounded before tax is computed from it, e.g. 3 × 12.345 = 37.035 → net 37.04
            // (per Money.Round), and tax at 10% is 3.70.
            var netTotal = Money.Round(l.qty * l.unitCost);
            doc.Lines.Add(new DemoMoveLine
            {
                LineNo = doc.Lines.Count + 1,
                StockItemId = l.item.Id,
                Qty = l.qty,
                UnitLabel = StockUnits.Label(l.item.Unit),
                BaseQty = l.qty,
                UnitPrice = l.unitCost,
                TaxRatePercent = l.taxRate,
                LineTotal = netTotal,
                LineTaxTotal = Money.Round(netTotal * l.taxRate / 100m),
                UnitCost = l.unitCost,
                BatchExpiryDate = l.batchExpiryOffset is { } o ? _today.AddDays(o) : null,
                BatchNo = l.batch,
            });
            // Cost is applied before the movement is recorded, so each line adjusts the item's
            // average cost in line order.
            Apply(l.item, l.qty, l.unitCost);
            // The movement goes to the item's default warehouse even though the document's
            // destination is always the kitchen.
            var move = Record(StockMovementType.Purchase, l.item, l.item.DefaultWarehouseId ?? refs.kitchen.Id, l.qty, l.unitCost, doc);
            // Movement timestamps are overwritten with the document's back-dated values so seeded
            // history lines up with the purchase day.
            move.MovedAt = doc.PostedAt;
            move.DayDate = doc.DayDate;
        }
        _stockDocuments[doc.Id] = doc;
        return doc;
    }

    private ProductDto? DemoProductByName(string name, ref SeedRefs refs)
        => _products.Values.FirstOrDefault(p => p.Name == name);

    internal static RecipeLineRequest RecipeLineInput(DemoLine item, decimal qty, StockUnit? unit = null, decimal waste = 0m, Guid? conversionId = null)
        => new() { StockItemId = item.Id, Quantity = qty, Unit = unit, WastePercent = waste, ConversionId = conversionId };

    private void DemoRecipe(string productName, RecipeLineRequest[] lines, ref SeedRefs refs)
    {
        var p = DemoProductByName(productName, ref refs);
        // Recipes for products missing from the catalogue are skipped silently, so a renamed
        // product drops its seeded recipe without an error.
        if (p is null) return;
        var r = new DemoRecipeEntry { ProductId = p.Id, Lines = lines.ToList() };
        _recipes[r.Id] = r;
        // Portions whose name starts with "X" (ordinal, case-sensitive) get an extra recipe entry
        // that scales the base recipe by 1.5; other portions use the base recipe as is.
        foreach (var portion in p.Portions.Where(x => x.Name.StartsWith("X", StringComparison.Ordinal)))
        {
            var seed = new DemoRecipeEntry
            {
                ProductId = p.Id,
                PortionId = portion.Id,
                Factor = 1.5m,
                Note = "◦ X = yanında baş alınmaz",
            };
            _recipes[seed.Id] = seed;
        }
    }

    private Guid? ModifierId(string name, ref SeedRefs refs)
        => _modifierGroups.Values.SelectMany(gr => gr.Modifiers).FirstOrDefault(m => m.Name == name)?.Id;

    private StockSetupStateDto DemoReadyState()
    {
        Deny(Permission.StockView, Permission.StockView, Permission.StockView);

        var resale = _stockItems.Values.Where(i => i.DailyStockAllowed).Select(i => i.Id).ToHashSet();

        var recipe = _recipes.Values.Select(r => r.ProductId).Where(id => id != Guid.Empty).ToHashSet();

        // Only ids already in _productOrigins are reported, and only when they are also resale-enabled or
        // referenced by a recipe; new ids are never added here.
        var forbidden = _productOrigins.Where(id => resale.Contains(id) || recipe.Contains(id)).ToList();
        return new StockSetupStateDto(resale.ToList(), recipe.ToList(), forbidden);
    }

    /// <summary>Demoda WarehouseId → ad çeviri; yoksa null.</summary>
    private string? DemoWhName(Guid? id) => id is { } wid && _warehouses.TryGetValue(wid, out var wh) ? wh.Name : null;

    private StockDocumentLineDto DemoDocLine(DemoMoveLine l)
    {
        var it = _stockItems.GetValueOrDefault(l.StockItemId);
        // Difference is filled only when both counted and system quantities exist; its value is
        // that difference times the line unit cost.
        var difference = l.CountedQty is { } counted && l.SystemQty is { } system ? RoundPrecise(counted - system) : (decimal?)null;
        return new StockDocumentLineDto(
            l.Id, l.LineNo, l.StockItemId, it?.Name ?? Lang.All,
            l.Qty, l.UnitLabel, l.BaseQty, it?.Unit ?? StockUnit.Gram,
            l.UnitPrice, l.TaxRatePercent, l.LineTotal, l.LineTaxTotal, l.UnitCost,
            l.BatchExpiryDate, l.BatchNo, l.SystemQty, l.CountedQty, difference,
            difference is { } d ? RoundPrecise(d * l.UnitCost) : null
        );
    }

    private IReadOnlyList<SupplierBalanceDto> Balances()
    {
        Deny(Permission.StockView);
        return SupplierBalances();
    }

    private StockChainVerifyDto DemoStockChainVerify()
    {
        Deny(Permission.StockView);
        // A null SimulateBrokenChainAt reports an intact chain covering every recorded movement; a
        // value N reports the break at step N with N - 1 steps verified before it.
        var relativeStep = SimulateBrokenChainAt;
        return relativeStep is not { } step
            ? new StockChainVerifyDto(true, _stockMovements.Count, null)
            : new StockChainVerifyDto(false, step - 1, step);
    }

    /// <summary>Verilen türlerdeki hareketlerin miktar toplamı.</summary>
    private static decimal DemoSum(StockMovementType[] types, ref ReportRefs refs)
        => RoundPrecise(refs.moves.Where(m => types.Contains(m.Type)).Sum(m => m.BaseQty));

    /// <summary>Verilen türlerdeki hareketlerin maliyet toplamı.</summary>
    private static decimal DemoSumCost(StockMovementType[] types, ref ReportRefs refs)
        => Money.Round(refs.moves.Where(m => types.Contains(m.Type)).Sum(m => m.BaseQty * m.UnitCost));

    private RecipeCostReportDto DemoRecipeCosts()
    {
        RequireInventoryAccess(true);
        var rows = new List<RecipeCostDto>();
        // Open-price products are left out because they have no fixed sale price to measure a
        // margin against.
        var active = _products.Values
            .Where(p => p.IsActive && !p.IsOpenPrice)
            .OrderBy(p => p.SortOrder);
        foreach (var p in active)
        {
            var categoryName = _categories.GetValueOrDefault(p.CategoryId)?.Name;
            // A product without portions is costed once at its own price, with a null portion id
            // and name, so every active product yields at least one row.
            var alternatives = p.Portions.Count == 0
                ? [(PortionId: (Guid?)null, Name: (string?)null, SalePrice: p.Price)]
                : p.Portions.Select(x => (PortionId: (Guid?)x.Id, Name: (string?)x.Name, SalePrice: x.Price)).ToArray();
            foreach (var (portionId, portionName, salePrice) in alternatives)
            {
                // An empty component set marks the portion as having no recipe; food cost percent
                // is then reported as null rather than zero, while profit and margin are still
                // filled.
                var components = RecipeComponents(p, portionId, [], 1m);
                var cost = RoundPrecise(components.Sum(DemoCost));
                var hasRecipe = components.Count > 0;
                var profit = RecipeMath.Profit(salePrice, p.TaxRatePercent, cost);
                rows.Add(new RecipeCostDto(p.Id, p.Name, portionId, portionName, categoryName,
                    salePrice, p.TaxRatePercent, profit.SalePriceNet, cost,
                    profit.GrossProfit, hasRecipe ? profit.FoodCostPercent : null,
                    profit.MarginPercent, hasRecipe));
            }
        }
        return new RecipeCostReportDto(DateTimeOffset.Now, rows);
    }

    /// <summary>
    /// Throws if a component references a stock item not in _stockItems; cost is quantity times the current
    /// average cost, e.g. 0.2 × 150 = 30.
    /// </summary>
    private decimal DemoCost(KeyValuePair<Guid, decimal> component)
        => component.Value * _stockItems[component.Key].AverageCost;

    private BranchProfileDto Branch()
    {
        RequireModule(LicensedModule.Tables);
        // Ensures the branch profile exists before it is returned, so _branchProfile is not null here.
        EnsureDefaultBranch();
        return _branchProfile!;
    }

    private Guid CategoryId(string name) => _categories.Values.FirstOrDefault(c => c.Name == name)?.Id ?? Guid.Empty;

    private Guid ProductId(string name) => _products.Values.FirstOrDefault(p => p.Name == name)?.Id ?? Guid.Empty;

    private MenuBoardScene Scene(string title, BoardTemplate template, int seconds, string[] categories) => new()
    {
        Id = Guid.NewGuid(), Kind = SceneKind.Menu, Template = template, DurationSeconds = seconds,
        Title = title, CategoryIds = categories.Select(CategoryId).Where(g => g != Guid.Empty).ToList(),
    };

    private MenuBoardStateDto DemoBoardState() => new()
    {
        Screens = [.. _boardScreens],
        Playlists = [.. _boardPlaylists.OrderBy(p => p.Name)],
        Schedules = [.. _boardSchedules],
        Media = [.. _boardMedia.OrderByDescending(m => m.CreatedAt)],
        MenuPublished = true,
        ServerTime = MenuBoardNow(),
        MediaBytesUsed = _boardMedia.Sum(m => m.SizeBytes),
        MediaBytesQuota = 500L * 1024 * 1024,
        Groups = [.. _boardGroups.OrderBy(g => g.Name)],
        ScreenQuota = MenuBoardScreenQuota,
    };

    /// <summary>
    /// The preview is reported as valid for ten minutes from the menu-board clock.
    /// </summary>
    private MenuBoardPreviewDto DemoBoardPreview() => new("data:image/png;base64,yok", MenuBoardNow().AddMinutes(10));
}
