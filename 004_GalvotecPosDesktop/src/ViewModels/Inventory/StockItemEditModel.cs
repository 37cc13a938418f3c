/*
 * Holds the editable state of a stock item: codes, kind, stock unit and conversions, purchase
 * unit, warehouse and menu-link choices. Conversion rows drive the purchase-unit list, which is
 * rebuilt whenever a row is added, removed or edited. A search text filters AllProducts into
 * ProductChoices. Changing Unit refreshes each row's preview.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed partial class StockItemEditModel : ObservableObject
{
    public StockItemEditModel()
    {
        // Each newly added row is hooked, so later edits to its name or factor rebuild the
        // purchase units too. The rebuild also runs on every collection change, including removals
        // and Clear.
        Conversions.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (ConversionEditRow row in e.NewItems)
                    row.PropertyChanged += (_, _) => RebuildPurchaseUnits();
            RebuildPurchaseUnits();
        };
        // Fills the list once at construction, so the stock-unit entry exists before any row is
        // added.
        RebuildPurchaseUnits();
    }

    public Guid? Id { get; init; }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _code;
    [ObservableProperty] private string? _barcode;
    [ObservableProperty] private string? _group;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMenuSection))] private StockItemKind _kind = StockItemKind.RawMaterial;

    /// Мәзірге байланыстыру нұсқалары.
    public IReadOnlyList<Choice<MenuLinkAction>> MenuChoices { get; init; } = Array.Empty<Choice<MenuLinkAction>>();

    /// Мәзір бөлімі тек мәзір түріндегі тауарда көрінеді.
    public bool ShowMenuSection => Kind == StockItemKind.Resale;

    /// Мәзірдегі ағымдағы байланыс. Null — байланысы жоқ.
    public Guid? LinkedProductId { get; init; }
    public string? LinkedProductName { get; init; }
    public string LinkedText => string.Format(Strings.Stk_MenuLinkedTo, LinkedProductName ?? "?");
    public bool HasLink => LinkedProductId is not null;

    /// Байланыс әрекеті — ShowExisting/ShowNewProduct осыдан есептеледі.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowExisting), nameof(ShowNewProduct))]
    private Choice<MenuLinkAction>? _menuAction;
    [ObservableProperty] private MenuProductChoice? _selectedProduct;
    [ObservableProperty] private string _productSearch = string.Empty;

    public bool ShowExisting => MenuAction?.Value == MenuLinkAction.Existing;
    public bool ShowNewProduct => MenuAction?.Value == MenuLinkAction.New;

    /// Мәзірдегі барлық товар — іздеу осы тізімді сүзеді.
    public IReadOnlyList<MenuProductChoice> AllProducts { get; set; } = Array.Empty<MenuProductChoice>();

    /// Сүзілген нәтиже (өте көп болса — алғашқы 80-і).
    public ObservableCollection<MenuProductChoice> ProductChoices { get; } = [];

    partial void OnProductSearchChanged(string value) => FilterProducts();

    /// <summary>
    /// Matches the folded search term against both the product name and the category name. An empty
    /// term lists everything, and at most 80 matches are kept, in AllProducts order.
    /// </summary>
    internal void FilterProducts()
    {
        var term = MenuIndex.Fold(ProductSearch.Trim());
        ProductChoices.Clear();
        foreach (var p in AllProducts
                     .Where(p => term.Length == 0 || MenuIndex.Fold(p.Name).Contains(term)
                                 || MenuIndex.Fold(p.CategoryName).Contains(term))
                     .Take(80))
            ProductChoices.Add(p);
    }

    [ObservableProperty] private string? _newProductName;

    [ObservableProperty] private CategoryDto? _newCategory;

    [ObservableProperty] private string _newPrice = string.Empty;

    public IReadOnlyList<CategoryDto> Categories { get; set; } = Array.Empty<CategoryDto>();

    [ObservableProperty] private string? _packSize;

    [ObservableProperty] private string? _minQuantity;

    [ObservableProperty] private bool _tracksExpiry;

    [ObservableProperty] private Choice<Guid?>? _defaultWarehouse;

    /// Сатып алу бірлігінің нұсқалары — қор бірлігі және қайта есеп атаулары.
    public ObservableCollection<Choice<string>> PurchaseUnitChoices { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitOptionsText))] private StockUnit _unit = StockUnit.Piece;

    /// <summary>
    /// Rebuilds the choices with the stock-unit entry (empty value) first, then each distinct
    /// trimmed conversion name. Names are compared case-insensitively in the current culture, so
    /// 'Box' and 'box ' give one entry. The previous default survives only if still listed; for
    /// example, renaming the only 'Box' row to 'Crate' resets a 'Box' default to empty.
    /// </summary>
    internal void RebuildPurchaseUnits()
    {
        var keep = DefaultPurchaseUnit;
        PurchaseUnitChoices.Clear();
        PurchaseUnitChoices.Add(new Choice<string>(string.Empty, Strings.Stk_PurchaseUnitStock));
        foreach (var c in Conversions.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            if (PurchaseUnitChoices.All(x => !string.Equals(x.Value, c.Name!.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                PurchaseUnitChoices.Add(new Choice<string>(c.Name!.Trim(), c.Name!.Trim()));
        // Restoring uses an exact ordinal match, so a kept 'box' is dropped if the surviving entry
        // is spelled 'Box'.
        DefaultPurchaseUnit = PurchaseUnitChoices.Any(x => x.Value == keep) ? keep : string.Empty;
    }

    /// Әдепкі сатып алу бірлігі; бос — қор бірлігі.
    [ObservableProperty] private string _defaultPurchaseUnit = string.Empty;

    /// Қозғалысы бар тауарда өлшемді өзгертуге болмайды.
    public bool HasMovement { get; init; }
    public bool CanChangeUnit => !HasMovement;
    [ObservableProperty] private bool _isActive = true;

    public ObservableCollection<ConversionEditRow> Conversions { get; } = [];

    /// Қолжетімді бірліктер тізімі — негізгі бірлік пен қайта есептер.
    public string UnitOptionsText => string.Join(", ",
        StockUnits.OptionsFor(Unit, Conversions
            .Where(c => c.FactorValue is > 0 && !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => new StockItemConversionDto(Guid.Empty, c.Name!.Trim(), c.FactorValue!.Value))).Select(o => o.Label));

    /// <summary>
    /// Raised by hand because UnitOptionsText reads conversion rows whose edits do not notify it.
    /// Only rows with a positive factor and a non-blank name are listed.
    /// </summary>
    internal void RefreshUnits() => OnPropertyChanged(nameof(UnitOptionsText));

    /// Негізгі бірлік өзгерсе — қайта есеп көріністері жаңартылады.
    partial void OnUnitChanged(StockUnit value)
    {
        // Each row's preview embeds the base unit through its delegate, so it must be re-announced
        // here.
        foreach (var c in Conversions) c.Refresh();
    }
}
