/*
 * Backs the warehouses page of the stock screen. Loading fetches every warehouse, inactive ones
 * included, and collects kitchen-station names from the current menu into a list for picking.
 * Choosing a row, or starting a new one, fills a separate edit model. Saving sends that model,
 * reloads the list, forces a catalog refresh and then reselects the saved warehouse.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed partial class WarehouseEditModel : ObservableObject
{
    public Guid? Id { get; init; }
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private WarehouseKind _kind = WarehouseKind.Main;
    [ObservableProperty] private string? _kitchenStation;
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private int _sortOrder;
    [ObservableProperty] private bool _isActive = true;
}

public sealed partial class WarehousesSection : StockSection
{
    /// <summary>
    /// Built once for each section, pairing every enum value with its display text.
    /// </summary>
    public IReadOnlyList<Choice<WarehouseKind>> Kinds { get; } =
        Enum.GetValues<WarehouseKind>().Select(k => new Choice<WarehouseKind>(k, StockTexts.Of(k))).ToList();
    public ObservableCollection<string> Stations { get; } = new();

    [ObservableProperty] private IReadOnlyList<WarehouseDto> _warehouses = Array.Empty<WarehouseDto>();
    [ObservableProperty] private WarehouseDto? _selected;
    [ObservableProperty] private WarehouseEditModel? _editing;

    public WarehousesSection(InventoryContext c)
        : base(StockSectionKind.Warehouses, Strings.Stk_SecWarehouses, "\uE80F", c) { }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        Warehouses = await Ctx.Api.GetWarehousesAsync(includeInactive: true, ct);
        // Cleared first so that repeated loads don't pile up duplicates.
        Stations.Clear();
        var menu = C.Menu.Current;
        // Takes stations from categories and from their products, then drops blank names.
        // Duplicates that differ only in case are removed, so "Grill" and "grill" keep whichever
        // came first, and the rest are sorted.
        foreach (var s in (menu?.Categories.Select(c => c.KitchenStation) ?? Enumerable.Empty<string?>())
                 .Concat(menu?.Categories.SelectMany(c => menu.ProductsOf(c.Id)).Select(p => p.KitchenStation) ?? Enumerable.Empty<string?>())
                 .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s))
            Stations.Add(s);
    }

    [RelayCommand]
    private void New() { Selected = null; Editing = new WarehouseEditModel { SortOrder = Warehouses.Count }; }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var e = Editing;
        if (e is null) return;
        // Checks run in this order: nothing being edited, then write permission, then a required
        // name.
        if (!CanWrite) { Error(Strings.Stk_ReadOnly); return; }
        if (string.IsNullOrWhiteSpace(e.Name)) { Error(Strings.Stk_NameRequired); return; }

        var request = new WarehouseRequest
        {
            Name = e.Name.Trim(), Kind = e.Kind,
            KitchenStation = string.IsNullOrWhiteSpace(e.KitchenStation) ? null : e.KitchenStation.Trim(),
            IsDefault = e.IsDefault, SortOrder = e.SortOrder, IsActive = e.IsActive,
        };

        WarehouseDto? saved = null;
        if (await C.Run(async ct =>
        {
            saved = await Ctx.Api.SaveWarehouseAsync(e.Id, request, ct);
            Warehouses = await Ctx.Api.GetWarehousesAsync(true, ct);
            await Catalog.EnsureAsync(ct, force: true);
        }))
        {
            // Looks the warehouse up by Id in the reloaded list. Setting Selected then rebuilds
            // Editing from the fresh data through OnSelectedChanged.
            Selected = Warehouses.FirstOrDefault(w => w.Id == saved?.Id);
            Saved();
        }
    }

    /// <summary>
    /// Copies the record into a new edit model, so edits don't touch the list item until they are
    /// saved.
    /// </summary>
    partial void OnSelectedChanged(WarehouseDto? value)
    {
        if (value is null) return;
        Editing = new WarehouseEditModel
        {
            Id = value.Id, Name = value.Name, Kind = value.Kind, KitchenStation = value.KitchenStation,
            IsDefault = value.IsDefault, SortOrder = value.SortOrder, IsActive = value.IsActive,
        };
    }
}
