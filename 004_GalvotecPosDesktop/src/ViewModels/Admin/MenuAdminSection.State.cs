/*
 * Holds the view state of the menu admin section: observable flags and texts bound by the view,
 * cached product and category lists, per-id QR image and stock lookups, and the helper panels it
 * builds. Most displayed values are computed properties that re-read the cached lists and current
 * filters on each access, so they change only when a notification is raised for them. RaiseLayout
 * raises one for the empty-state and editor flags. The constructor wires the photo editors and the
 * stock question back into this state, so a saved photo updates both the cached product and any
 * open editor for it.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.ViewModels.Inventory;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuAdminSection : AdminSection
{
    [ObservableProperty] private MenuMode _mode;
    [ObservableProperty] private MenuCategoryRow? _selectedCategory;
    [ObservableProperty] private ProductEditModel? _editing;
    [ObservableProperty] private bool _showInactive;
    [ObservableProperty] private bool _showAllCategories;
    [ObservableProperty] private bool _filterSoldOut;
    [ObservableProperty] private bool _filterNoStock;
    [ObservableProperty] private bool _filterNoPhoto;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _focusNewName;
    [ObservableProperty] private bool _categoryFormOpen;
    [ObservableProperty] private bool _categoryFormIsNew;

    private Dictionary<Guid, QrMenuImageState>? _qrCategoryStates;
    private Dictionary<Guid, QrMenuImageState>? _qrProductStates;
    private bool _qrLocked;
    private QrStateFetch? _qrLatestFetch;
    /// <summary>
    /// Stock states keyed by product id. When this is null, ShowStockFilter is false and
    /// NoStockFilterText counts zero, because `?.ContainsKey(...) == false` is false for a null
    /// dictionary.
    /// </summary>
    private Dictionary<Guid, string>? _stockStates;
    private PrintingSettingsDto? _printing;
    private ProductBulkPanel? _bulk;

    [ObservableProperty] private RecipesSection? _recipe;
    [ObservableProperty] private bool _showRecipeEditor;
    [ObservableProperty] private PrinterPickerModel? _categoryPicker;
    [ObservableProperty] private bool _filterNoPrinter;

    /// <summary>
    /// Starts as an empty array, so the counts and filter texts below work before the first load.
    /// </summary>
    private IReadOnlyList<ProductDto> _allProducts = Array.Empty<ProductDto>();
    private IReadOnlyList<CategoryDto> _allCategories = Array.Empty<CategoryDto>();

    public ObservableCollection<MenuCategoryRow> Categories { get; } = new();
    public ObservableCollection<MenuProductRow> Products { get; } = new();
    public ObservableCollection<CategoryDto> CategoryChoices { get; } = new();
    public ObservableCollection<TaxRateDto> TaxRates { get; } = new();
    public ObservableCollection<ModifierGroupDto> ModifierGroups { get; } = new();

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private string _newPrice = string.Empty;
    [ObservableProperty] private string _categoryName = string.Empty;
    /// <summary>
    /// Seeds the colour field with the palette's first entry.
    /// </summary>
    [ObservableProperty] private string _categoryColor = CategoryPalette.Next(0);

    private readonly List<QrStateFetch> _qrFetches = [];
    /// <summary>Seçili ürünler. Kimlikler; liste yenilense de doğru kalsın diye satırdan değil buradan okunur.</summary>
    private readonly HashSet<Guid> _selectedProducts = [];

    /// <summary>
    /// Starts completed, so awaiting it before any recipe editor has opened returns at once.
    /// </summary>
    internal Task RecipeOpenTask { get; private set; } = Task.CompletedTask;

    public MenuAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base(Strings.Admin_Menu, "\uE8A5", ctx, run)
    {
        Card = new(this);
        Photo = new(ctx, run);
        // A null dto marks the product's QR state as Uploaded. A returned dto clears that state
        // and replaces the cached product.
        Photo.Saved += (id, dto) =>
        {
            SetQrProductState(id, dto is null ? QrMenuImageState.Uploaded : null);
            if (dto is not null)
            {
                // Rebuilds the cached list instead of mutating it, swapping in only the entry with
                // the matching id.
                _allProducts = _allProducts.Select(x => x.Id == id ? dto : x).ToList();
            }
            // The open editor is touched only when it is showing the same product.
            if (Editing is ProductEditModel e && e.Id == id)
            {
                e.ImageUrl = dto?.ImageUrl;
                if (dto is null)
                {
                    e.Image = null;
                }
                else
                {
                    // Not awaited, so the handler returns before the image has loaded.
                    LoadImageAsync(e);
                }
            }
        };
        CategoryPhoto = new(ctx, run);
        CategoryPhoto.ImageStateChanged += SetQrCategoryState;
        Palette = CategoryPalette.Colors.Select(c => new ColorSwatch(c.Hex, c.Name)).ToList();
        Templates = new(this);
        Paste = new(this);
        Prices = new(this);
        Scale = new(this);
        // License is passed as a lambda, so both panels read the current license each time instead
        // of the one present at construction.
        Stock = new(ctx, run, () => License);
        StockAsk = new(ctx, run, () => License)
        {
            Notify = (text, isError) =>
            {
                // Errors go to Error and other texts to Message, so both kinds use the section's
                // own feedback fields.
                if (isError)
                {
                    Error = text;
                }
                else
                {
                    Message = text;
                }
            },
            OpenEditor = p =>
            {
                // Opens the editor only when the product is in the currently listed Products.
                // Otherwise the request is ignored.
                MenuProductRow? row = Products.FirstOrDefault(r => r.Id == p.Id);
                if (row is not null)
                {
                    EditProduct(row);
                }
            },
        };
    }

    public ProductCardOverlay Card { get; }

    public ProductStockQuestion StockAsk { get; }

    public ProductStockPanel Stock { get; }

    internal override void RaiseLicenseChanged()
    {
        base.RaiseLicenseChanged();
        // After the base notifications, the stock panel is refreshed, since its visibility depends
        // on the license too.
        Stock.Raise();
    }

    internal PageContext Context => Ctx;
    internal Func<Func<CancellationToken, Task>, Task<bool>> Runner => Run;

    public ProductPhotoEditor Photo { get; }

    public CategoryPhotoEditor CategoryPhoto { get; }

    /// <summary>
    /// With no license loaded, the category photo is shown by default.
    /// </summary>
    public bool ShowCategoryPhoto => License?.HasModule(Contracts.Licensing.LicensedModule.QrMenu) ?? true;

    public bool CategoryPhotoVisible =>
        ShowCategoryPhoto && SelectedCategory is not null && !CategoryFormOpen;

    public MenuTemplatePanel Templates { get; }

    public MenuPastePanel Paste { get; }

    public PriceChangePanel Prices { get; }

    public ScaleBarcodePanel Scale { get; }

    public IReadOnlyList<ColorSwatch> Palette { get; }

    public IReadOnlyList<ModifierTemplate> OptionTemplates => ModifierTemplates.All;

    internal IReadOnlyList<ProductDto> AllProducts => _allProducts;

    internal IReadOnlyList<CategoryDto> AllCategories => _allCategories;

    /// <summary>
    /// Requires IsLoaded, so an empty category list does not count as empty before data arrives.
    /// </summary>
    public bool IsEmpty => _allCategories.Count == 0 && IsLoaded;

    public bool ShowEmptyState => IsEmpty && Mode == default && !CategoryFormOpen;

    public bool ShowEditor => !ShowEmptyState && Mode == MenuMode.Editor;

    public bool HasSelection => SelectedCategory is not null;

    /// <summary>
    /// Separates a truly empty category from one whose products are all hidden by a filter, which
    /// NoMatches reports instead.
    /// </summary>
    public bool ProductsEmpty => SelectedCategory is not null && Products.Count == 0 && !HasActiveFilter;

    /// <summary>
    /// The search text is trimmed, so whitespace alone is not a filter, while SearchIsEmpty checks
    /// the raw length.
    /// </summary>
    public bool HasActiveFilter =>
        SearchText.Trim().Length > 0 || FilterSoldOut || FilterNoStock || FilterNoPhoto;

    public bool SearchIsEmpty => SearchText.Length == 0;

    public bool NoMatches => HasActiveFilter && Products.Count == 0;

    public bool ShowTable => SelectedCategory is not null || ShowAllCategories || SearchText.Trim().Length > 0;

    public bool ShowStockFilter => _stockStates is not null;

    /// <summary>
    /// Counts only active products unless ShowInactive is on. The three filter texts below apply
    /// the same rule.
    /// </summary>
    public int AllProductCount => _allProducts.Count(p => p.IsActive || ShowInactive);

    public string SoldOutFilterText =>
        $"Tükendi ({_allProducts.Count(p => p.SoldOutAt.HasValue && (p.IsActive || ShowInactive))})";

    public string NoStockFilterText =>
        $"Stok yok ({_allProducts.Count(p => (p.IsActive || ShowInactive) && _stockStates?.ContainsKey(p.Id) == false)})";

    public string NoPhotoFilterText =>
        $"Fotoğrafsız ({_allProducts.Count(p => (p.IsActive || ShowInactive) && p.ImageUrl is null)})";

    /// <summary>
    /// With no category selected, this counts inactive products across all categories.
    /// </summary>
    public int InactiveCount =>
        _allProducts.Count(p => !p.IsActive && (SelectedCategory is null || p.CategoryId == SelectedCategory.Id));

    public string InactiveText => $"Satışta olmayanları göster ({InactiveCount})";

    /// <summary>
    /// Prefers a 10% rate, then the first rate, and is null when no rates are loaded.
    /// </summary>
    public TaxRateDto? DefaultTaxRate =>
        TaxRates.FirstOrDefault(t => t.RatePercent == 10m) ?? TaxRates.FirstOrDefault();

    public string QuickHint
    {
        get
        {
            string format = "Yalnız ad ve fiyat yeterli. KDV %{0}; mutfak fişi kategoriden gelir. Ayrıntı için ürünün adına tıklayın.";
            // The rate falls back to 10 when no rates exist. "0.##" drops trailing zeros, so 10.00
            // prints as "10" and 8.50 as "8.5", using the separator of the Turkish format
            // provider.
            decimal rate = DefaultTaxRate?.RatePercent ?? 10m;
            return string.Format(format, rate.ToString("0.##", Money.Turkish));
        }
    }

    public string CategoryFormTitle => CategoryFormIsNew ? "Yeni kategori" : "Kategoriyi düzenle";

    /// <summary>
    /// The selected category's name wins. Without one, the header is "Tümü" when all categories are
    /// shown, otherwise "Ürünler".
    /// </summary>
    public string HeaderText =>
        SelectedCategory is MenuCategoryRow category
            ? category.Name
            : ShowAllCategories ? "Tümü" : "Ürünler";

    /// <summary>
    /// The count is blank whenever the product table is hidden.
    /// </summary>
    public string HeaderCount => ShowTable ? string.Format("{0} ürün", Products.Count) : string.Empty;

    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        // ShowInactive and ShowAllCategories are left unchanged.
        FilterSoldOut = FilterNoStock = FilterNoPhoto = false;
    }

    /// <summary>
    /// These three flags are computed from cached data and mode, so this method is called to make
    /// the view re-read them.
    /// </summary>
    private void RaiseLayout()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowEditor));
    }
}
