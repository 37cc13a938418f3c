/*
 * Runs the stock items section of the inventory screen: it loads warehouse choices and the item
 * list, turns the selected item into an edit model, validates that model into a save request and
 * then reloads. Selecting an item also starts loads in the card and purchasing panels. After a
 * save, an optional menu-product link or unlink follows. Items, Selected and Editing are the
 * shared state, and changing Selected rebuilds Editing. A version counter stops an older list
 * request from overwriting a newer one.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Stock;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>
/// Артикли на залиха: асортиман, минимум, групи, единици.
/// </summary>
public sealed partial class StockItemsSection : StockSection
{
    /// <summary>
    /// Built once per instance from every StockUnit value, with labels from StockUnits.Label; Kinds
    /// below does the same for item kinds.
    /// </summary>
    public IReadOnlyList<Choice<StockUnit>> Units { get; } = Enum.GetValues<StockUnit>()
        .Select(u => new Choice<StockUnit>(u, StockUnits.Label(u))).ToList();

    public IReadOnlyList<Choice<StockItemKind>> Kinds { get; } = Enum.GetValues<StockItemKind>()
        .Select(k => new Choice<StockItemKind>(k, StockTexts.Of(k))).ToList();

    /// <summary>
    /// LoadAsync fills this list, with the null-valued "no default warehouse" entry always first.
    /// New picks that first entry, and OnSelectedChanged matches entries by DefaultWarehouseId.
    /// </summary>
    public ObservableCollection<Choice<Guid?>> WarehouseChoices { get; } = [];

    [ObservableProperty] private string _search = string.Empty;
    /// <summary>
    /// Matters only while the card is shown; ShowEditor ignores it otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEditor))]
    private bool _editorOpen;
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private IReadOnlyList<StockItemDto> _items = [];
    [ObservableProperty]
    private StockItemDto? _selected;
    [ObservableProperty]
    private StockItemEditModel? _editing;
    /// <summary>
    /// Incremented at the start of every LoadItemsAsync call, so only the most recent call may
    /// assign Items.
    /// </summary>
    private int _itemsVersion;

    public StockItemsSection(InventoryContext c)
        : base(StockSectionKind.Items, Strings.Stk_SecItems, "\uE8FD", c)
    {
        Purchasing = new PurchaseAssistantItemPanelViewModel(Ctx.Api, Ctx.Errors, Ctx.Session);
        // The card gets RefreshAfterCardAsync as a callback, so work done in the card reloads the
        // catalog and list here.
        Card = new StockItemCardPanel(c, RefreshAfterCardAsync);
    }

    public StockItemCardPanel Card { get; }

    /// <summary>
    /// Needs both the CanPostDocuments permission and a selected item.
    /// </summary>
    public bool ShowCard => Access.CanPostDocuments && Selected is not null;
    /// <summary>
    /// With no card, the editor shows whenever an edit model exists; with a card it also needs
    /// EditorOpen. Example: Selected set, CanPostDocuments true, EditorOpen false gives false.
    /// </summary>
    public bool ShowEditor => Editing is not null && (!ShowCard || EditorOpen);

    [RelayCommand] private void ToggleEditor() => EditorOpen = !EditorOpen;

    private async Task RefreshAfterCardAsync(Guid id, CancellationToken ct)
    {
        // Forces a catalog refresh before reloading the list and re-selecting the item. If the
        // current filter hides the item, the card is shown directly by id instead.
        await Catalog.EnsureAsync(ct, force: true);
        await LoadItemsAsync(ct);
        StockItemDto? found = Items.FirstOrDefault(i => i.Id == id);
        if (found is not null)
            Selected = found;
        else
            await Card.ShowAsync(id);
        // Callers wait here until the card has finished its own load.
        await Card.LoadTask;
    }

    public async Task OpenCardAsync(Guid id)
    {
        // Clears Search so the reload is not filtered. Only one page of 200 is fetched, so an item
        // outside it is fetched on its own and appended, letting Selected point at an entry in
        // Items.
        await EnsureLoadedAsync();
        StockItemDto? item = null;
        if (!await C.Run(async ct =>
            {
                Search = string.Empty;
                await LoadItemsAsync(ct);
                item = Items.FirstOrDefault(i => i.Id == id);
                if (item is null)
                {
                    item = await Ctx.Api.GetStockItemAsync(id, ct);
                    Items = Items.Append(item).ToList();
                }
            }))
            return;
        Selected = item;
        await Card.LoadTask;
    }

    public PurchaseAssistantItemPanelViewModel Purchasing { get; }

    public bool ShowPurchasing => Access.View && Selected is not null;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Rebuilt before the items load so OnSelectedChanged can match each item's default
        // warehouse against current catalog data.
        WarehouseChoices.Clear();
        WarehouseChoices.Add(new Choice<Guid?>(null, Strings.Stk_NoDefaultWarehouse));
        foreach (WarehouseDto w in Catalog.Warehouses)
            WarehouseChoices.Add(new Choice<Guid?>(w.Id, w.Name));

        await LoadItemsAsync(ct);
    }

    private async Task LoadItemsAsync(CancellationToken ct)
    {
        // Example: load A takes version 1 and load B takes 2. When A finishes later it reads 2,
        // which is not 1, so its page is dropped.
        int version = Interlocked.Increment(ref _itemsVersion);
        // Asks for page 1 only, with up to 200 items, filtered by Search and IncludeInactive.
        PagedResult<StockItemDto> page = await Ctx.Api.GetStockItemsAsync(Search, null,
            IncludeInactive, page: 1, pageSize: 200, ct);
        if (version != Volatile.Read(ref _itemsVersion))
            return;
        Items = page.Items;
    }

    [RelayCommand]
    private Task ApplyFilterAsync() => C.Run(LoadItemsAsync);

    [RelayCommand]
    private void New()
    {
        // Clearing Selected first clears the card and purchasing panels; the blank model is
        // assigned afterwards.
        Selected = null;
        // MenuChoices must be set before PrepareMenuSection, which reads its first entry.
        var e = new StockItemEditModel { DefaultWarehouse = WarehouseChoices.FirstOrDefault(), MenuChoices = MenuChoicesFor(linked: false) };
        PrepareMenuSection(e);
        Editing = e;
    }

    /// <summary>
    /// Keep comes first in both lists, so it is the default action; only a linked item gets Unlink.
    /// Keep is labelled as "none" when unlinked.
    /// </summary>
    private static IReadOnlyList<Choice<MenuLinkAction>> MenuChoicesFor(bool linked) =>
        linked
            ? [new Choice<MenuLinkAction>(MenuLinkAction.Keep, Strings.Stk_MenuActionKeep),
               new Choice<MenuLinkAction>(MenuLinkAction.Existing, Strings.Stk_MenuActionOther),
               new Choice<MenuLinkAction>(MenuLinkAction.New, Strings.Stk_MenuActionNew),
               new Choice<MenuLinkAction>(MenuLinkAction.Unlink, Strings.Stk_MenuActionUnlink)]
            : [new Choice<MenuLinkAction>(MenuLinkAction.Keep, Strings.Stk_MenuActionNone),
               new Choice<MenuLinkAction>(MenuLinkAction.Existing, Strings.Stk_MenuActionExisting),
               new Choice<MenuLinkAction>(MenuLinkAction.New, Strings.Stk_MenuActionNew)];

    private void PrepareMenuSection(StockItemEditModel e)
    {
        // Without a current menu, only the default action is set and the category and product
        // lists keep the model's defaults.
        MenuIndex? menu = C.Menu.Current;
        e.MenuAction = e.MenuChoices[0];
        if (menu is null)
            return;
        e.Categories = menu.Categories.ToList();
        // Every product except open-price ones, tagged with its category name. NewCategory becomes
        // null when the menu has no categories.
        e.AllProducts = menu.Categories.SelectMany(c => menu.ProductsOf(c.Id)
                .Where(p => !p.IsOpenPrice)
                .Select(p => new MenuProductChoice(p, c.Name)))
            .ToList();
        e.NewCategory = e.Categories.FirstOrDefault();
        e.FilterProducts();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Editing is cleared before Selected, so the null selection also clears both panels.
        Editing = null;
        Selected = null;
    }

    [RelayCommand]
    private void AddConversion()
    {
        StockItemEditModel? e = Editing;
        if (e is null)
            return;
        // The row reads e.Unit through a lambda, so it sees later unit changes. A null id marks a
        // conversion not yet saved. RefreshUnits runs after every add or remove.
        e.Conversions.Add(new ConversionEditRow(() => e.Unit, null, string.Empty, string.Empty));
        e.RefreshUnits();
    }

    [RelayCommand]
    private void RemoveConversion(ConversionEditRow? row)
    {
        StockItemEditModel? e = Editing;
        if (e is null || row is null)
            return;
        e.Conversions.Remove(row);
        e.RefreshUnits();
    }

    /// <summary>
    /// Валидацијата враќа null кога има грешка.
    /// </summary>
    internal StockItemRequest? BuildRequest(out string? error)
    {
        // Requires Editing to be set. Checks run in order: name, minimum, pack size, then each
        // conversion. The first failure sets error and returns null.
        error = null;
        StockItemEditModel e = Editing!;
        if (string.IsNullOrWhiteSpace(e.Name))
        {
            error = Strings.Stk_ItemNameRequired;
            return null;
        }
        decimal? min = null;
        // A blank minimum means none; otherwise it must parse with Money.TryParse and be zero or
        // more.
        if (!string.IsNullOrWhiteSpace(e.MinQuantity))
        {
            if (!Money.TryParse(e.MinQuantity, out decimal parsed) || parsed < 0)
            {
                error = Strings.Stk_MinInvalid;
                return null;
            }
            min = parsed;
        }
        int? pack = StockSetupRules.ParsePackSize(e.PackSize, out bool packValid);
        if (!packValid)
        {
            error = Strings.Stk_PackSizeInvalid;
            return null;
        }
        var conversions = new List<StockItemConversionRequest>();
        foreach (ConversionEditRow row in e.Conversions)
        {
            // Other rows are compared by reference, so a row's name is checked only against its
            // siblings. A missing factor is passed to the validator as 0.
            IEnumerable<string> others = e.Conversions.Where(x => x != row).Select(x => x.Name);
            string? conversionError = StockUnits.ValidateConversion(e.Unit, row.Name,
                row.FactorValue ?? 0, others);
            if (conversionError is not null)
            {
                error = $"{row.Name}: {conversionError}";
                return null;
            }
            conversions.Add(new StockItemConversionRequest
            {
                Id = row.Id, Name = row.Name.Trim(), Factor = row.FactorValue!.Value,
            });
        }

        string? defaultUnit = Blank(e.DefaultPurchaseUnit);
        // For resale items with a pack size, a pack conversion named by PackName is added unless a
        // case-insensitive match already exists. It also becomes the default purchase unit when
        // none was chosen. Example: pack 12 adds PackName(12) with factor 12.
        if (e.Kind == StockItemKind.Resale && pack is int conversionFactor)
        {
            string packName = StockSetupRules.PackName(conversionFactor);
            if (conversions.All(c => !string.Equals(c.Name, packName, StringComparison.CurrentCultureIgnoreCase)))
                conversions.Add(new StockItemConversionRequest { Name = packName, Factor = conversionFactor });
            defaultUnit ??= packName;
        }
        // A default unit that names no conversion is dropped, so the request never points at a
        // unit missing from Conversions.
        if (defaultUnit is not null && conversions.All(
                c => !string.Equals(c.Name, defaultUnit, StringComparison.CurrentCultureIgnoreCase)))
            defaultUnit = null;

        return new StockItemRequest
        {
            Name = e.Name.Trim(),
            Code = Blank(e.Code),
            Barcode = Blank(e.Barcode),
            Group = Blank(e.Group),
            Kind = e.Kind,
            Unit = e.Unit,
            MinQuantity = min,
            TracksExpiry = e.TracksExpiry,
            DefaultWarehouseId = e.DefaultWarehouse?.Value,
            IsActive = e.IsActive,
            Conversions = conversions,
            DefaultPurchaseUnitName = defaultUnit,
        };
    }

    /// <summary>
    /// Whitespace-only or null gives null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    [RelayCommand]
    private async Task SaveAsync()
    {
        StockItemEditModel? e = Editing;
        if (e is null)
            return;
        // Checks run before any API call: write access, then a linked item must stay resale and
        // active, then the menu-specific inputs.
        if (!CanWrite)
        {
            Error(Strings.Stk_ReadOnly);
            return;
        }
        if (e.HasLink && (e.Kind != StockItemKind.Resale || !e.IsActive))
        {
            Error(Strings.Stk_KindLinked);
            return;
        }
        // Non-resale items always use Keep, so no link change is sent for them.
        MenuLinkAction action = e.Kind == StockItemKind.Resale
            ? (e.MenuAction?.Value ?? MenuLinkAction.Keep)
            : MenuLinkAction.Keep;
        if (action == MenuLinkAction.Existing && e.SelectedProduct is null)
        {
            Error(Strings.Stk_MenuProductRequired);
            return;
        }
        decimal newPrice = 0;
        if (action == MenuLinkAction.New)
        {
            if (e.NewCategory is null)
            {
                Error(Strings.Stk_MenuCategoryRequired);
                return;
            }
            // A new menu product needs a category and a parsed price of zero or more.
            if (!Money.TryParse(e.NewPrice, out newPrice) || newPrice < 0)
            {
                Error(Strings.Stk_MenuPriceInvalid);
                return;
            }
        }
        StockItemRequest? request = BuildRequest(out string? error);
        if (request is null)
        {
            Error(error!);
            return;
        }

        StockItemDto? saved = null;
        string? linkMessage = null;
        if (!await C.Run(async ct =>
            {
                // The item is saved first; the link or unlink call uses the id the server
                // returned. Both catalog and list reload afterwards so the new data is shown.
                saved = await Ctx.Api.SaveStockItemAsync(e.Id, request, ct);
                if (action == MenuLinkAction.Unlink)
                {
                    saved = await Ctx.Api.RemoveStockItemMenuLinkAsync(saved.Id, ct);
                    linkMessage = Strings.Stk_MenuUnlinked;
                }
                else if (action is MenuLinkAction.Existing or MenuLinkAction.New)
                {
                    var link = new StockItemMenuLinkRequest
                    {
                        ProductId = action == MenuLinkAction.Existing ? e.SelectedProduct!.Product.Id : null,
                        NewProduct = action == MenuLinkAction.New
                            ? new NewMenuProductRequest
                            {
                                Name = Blank(e.NewProductName),
                                CategoryId = e.NewCategory!.Id,
                                Price = newPrice,
                            }
                            : null,
                        // LinkAsync asks before replacing a recipe the product already has.
                        ReplaceExistingRecipe = false,
                    };
                    linkMessage = await LinkAsync(saved.Id, link, e.SelectedProduct?.Name, ct);
                }
                await Catalog.EnsureAsync(ct, force: true);
                await LoadItemsAsync(ct);
            }))
            return;

        // Assigning Selected rebuilds Editing from the reloaded item. If the filter hides the
        // saved item, the editor closes instead.
        Selected = Items.FirstOrDefault(i => i.Id == saved?.Id);
        if (Selected is null)
            Editing = null;
        // A link or unlink message replaces the plain saved notice.
        if (linkMessage is not null)
            Info(linkMessage);
        else
            Saved();
    }

    /// <summary>
    /// Ако производот веќе има рецепт, прашува дали да се замени.
    /// </summary>
    internal async Task<string> LinkAsync(Guid itemId, StockItemMenuLinkRequest request,
        string? productName, CancellationToken ct)
    {
        // On the first try the request goes out unchanged. A newly created product triggers a menu
        // refresh so the menu index includes it.
        try
        {
            StockItemMenuLinkDto result = await Ctx.Api.SetStockItemMenuLinkAsync(itemId, request, ct);
            if (result.ProductCreated)
                await C.Menu.RefreshAsync(ct);
            return string.Format(result.ProductCreated ? Strings.Stk_MenuCreated : Strings.Stk_MenuLinked,
                result.ProductName);
        }
        catch (ApiException ex) when (ex.Code == "stock_menu_recipe_exists")
        {
            bool replace = await Ctx.Dialogs.ConfirmAsync(
                Strings.Stk_MenuRecipeExistsTitle,
                string.Format(Strings.Stk_MenuRecipeExistsText, productName ?? "?"),
                Strings.Stk_MenuReplace, Strings.Stk_MenuKeepRecipe, danger: true);
            if (!replace)
                return Strings.Stk_MenuNotLinked;
            // The retry copies the request with a record "with" expression. Its message always
            // uses the linked text, even if a product was created.
            StockItemMenuLinkDto result = await Ctx.Api.SetStockItemMenuLinkAsync(
                itemId, request with { ReplaceExistingRecipe = true }, ct);
            return string.Format(Strings.Stk_MenuLinked, result.ProductName);
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Only an existing item, one whose edit model has an Id, can be deactivated.
        if (Editing?.Id is not Guid id)
            return;
        if (!CanWrite)
        {
            Error(Strings.Stk_ReadOnly);
            return;
        }
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Stk_Deactivate,
                string.Format(Strings.Stk_DeactivateConfirm, Editing.Name), danger: true))
            return;
        if (await C.Run(async ct =>
            {
                await Ctx.Api.DeactivateStockItemAsync(id, ct);
                await Catalog.EnsureAsync(ct, force: true);
                await LoadItemsAsync(ct);
            }))
        {
            // Editing is cleared only when Run reports success.
            Editing = null;
            Info(Strings.Stk_Deactivated);
        }
    }

    partial void OnIncludeInactiveChanged(bool value)
    {
        // Skipped before the first load, so toggling early fetches nothing; the reload is started
        // but not awaited.
        if (IsLoaded)
            C.Run(LoadItemsAsync);
    }

    /// <summary>
    /// ShowEditor depends on Editing, but the generated setter raises no notice for it, so this
    /// raises one.
    /// </summary>
    partial void OnEditingChanged(StockItemEditModel? value) => OnPropertyChanged(nameof(ShowEditor));

    partial void OnSelectedChanged(StockItemDto? value)
    {
        // These three flags all depend on Selected and must be refreshed on every change,
        // including to null.
        OnPropertyChanged(nameof(ShowCard));
        OnPropertyChanged(nameof(ShowEditor));
        OnPropertyChanged(nameof(ShowPurchasing));
        // Clearing the selection keeps the current edit model, so New can set Selected to null
        // without discarding its blank form.
        if (value is null)
        {
            Card.Clear();
            Purchasing.Clear();
            return;
        }
        // The panel loads start without being awaited, and only for panels the user can see.
        if (ShowCard) _ = Card.ShowAsync(value.Id);
        if (ShowPurchasing) _ = Purchasing.ShowAsync(value.Id);
        // Numbers use the "0.####" format with Money.Turkish: at most four decimals and no
        // trailing zeros, so 12.5000 shows with digits 12 and 5.
        var e = new StockItemEditModel
        {
            Id = value.Id, LinkedProductId = value.LinkedProductId, LinkedProductName = value.LinkedProductName,
            MenuChoices = MenuChoicesFor(linked: value.LinkedProductId is not null),
            Name = value.Name, Code = value.Code, Barcode = value.Barcode, Group = value.Group, Kind = value.Kind,
            Unit = value.Unit, MinQuantity = value.MinQuantity?.ToString("0.####", Money.Turkish),
            TracksExpiry = value.TracksExpiry, IsActive = value.IsActive,
            DefaultWarehouse = WarehouseChoices.FirstOrDefault(w => w.Value == value.DefaultWarehouseId),
        };
        foreach (StockItemConversionDto c in value.Conversions)
            e.Conversions.Add(new ConversionEditRow(() => e.Unit, c.Id, c.Name, c.Factor.ToString("0.####", Money.Turkish)));
        // Maps the default conversion id back to its name, or an empty string when no conversion
        // matches.
        e.DefaultPurchaseUnit = value.Conversions.FirstOrDefault(c => c.Id == value.DefaultPurchaseConversionId)?.Name ?? string.Empty;
        // Runs last because it reads MenuChoices, which the initializer above sets.
        PrepareMenuSection(e);
        Editing = e;
    }
}
