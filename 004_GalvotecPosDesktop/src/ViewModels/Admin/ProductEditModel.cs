/*
 * Holds the editable state of one product card on an admin screen: the active tab, price and code
 * fields, portion rows and modifier-group toggles, plus texts derived from them for the view.
 * LoadEditors builds PortionRows and GroupToggles from Portions, ModifierGroupIds and the supplied
 * groups, hooks toggle changes to refresh the option texts, then records a baseline signature.
 * IsDirty compares a fresh signature with that baseline. An owner can react to tab and category
 * changes through the two hooks.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class ProductEditModel : ObservableObject
{
    /// <summary>
    /// Called from OnTabChanged with the new tab; when unset, tab changes trigger nothing beyond
    /// property notifications.
    /// </summary>
    internal Action<ProductCardTab>? TabChangedHook { get; set; }

    internal Action? CategoryChangedHook { get; set; }

    partial void OnTabChanged(ProductCardTab value) => TabChangedHook?.Invoke(value);

    partial void OnIdChanged(Guid? value) => OnPropertyChanged(nameof(IsNew));

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(TitleText));

    /// <summary>
    /// Invoked without the new value, so the owner must read Category itself.
    /// </summary>
    partial void OnCategoryChanged(CategoryDto? value) => CategoryChangedHook?.Invoke();

    partial void OnImageUrlChanged(string? value) => OnPropertyChanged(nameof(HasImage));

    public bool HasPrinterPicker => PrinterPicker is not null;

    /// <summary>Sekme düğmeleri ile bu sekmedeki buton aynı anlamı paylaşsın diye ikili arayüz — set atlarken aktif sekme silinmemiş olur.</summary>
    public bool IsGeneralTab
    {
        get => Tab == ProductCardTab.General;
        set { if (value) Tab = ProductCardTab.General; }
    }

    public bool IsOptionsTab
    {
        get => Tab == ProductCardTab.Options;
        set { if (value) Tab = ProductCardTab.Options; }
    }

    public bool IsRecipeTab
    {
        get => Tab == ProductCardTab.Recipe;
        set { if (value) Tab = ProductCardTab.Recipe; }
    }

    public bool IsOtherTab
    {
        get => Tab == ProductCardTab.Other;
        set { if (value) Tab = ProductCardTab.Other; }
    }

    /// <summary>
    /// Raising all four Is*Tab names on each Tab change keeps them in step, so at most one of them
    /// reads true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralTab), nameof(IsOptionsTab), nameof(IsRecipeTab), nameof(IsOtherTab))]
    private ProductCardTab _tab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrinterPicker))]
    private PrinterPickerModel? _printerPicker;

    public string? Description { get; set; }

    public string? KitchenStation { get; set; }

    public int SortOrder { get; set; }

    [ObservableProperty]
    private bool _showPhotoEditor;

    [ObservableProperty]
    private bool _soldOut;

    [ObservableProperty]
    private string _deliveryPrice = string.Empty;

    [ObservableProperty]
    private string _takeAwayPrice = string.Empty;

    [ObservableProperty]
    private bool _focusName;

    private string _baseline = string.Empty;

    [RelayCommand]
    private void GoOptions() => Tab = ProductCardTab.Options;

    [RelayCommand]
    private void GoRecipe() => Tab = ProductCardTab.Recipe;

    [RelayCommand]
    private void TogglePhotoEditor() => ShowPhotoEditor = !ShowPhotoEditor;

    public string TitleText => string.IsNullOrWhiteSpace(Name) ? "Yeni ürün" : Name;

    public string OptionsTabText
    {
        get
        {
            var chosen = CheckedOptions;
            // For example, two checked toggles give "Seçenekler (2)".
            return chosen == 0 ? "Seçenekler" : $"{"Seçenekler"} ({chosen})";
        }
    }

    /// <summary>
    /// Counted over GroupToggles on every read; nothing is cached.
    /// </summary>
    private int CheckedOptions => GroupToggles.Count(g => g.IsChecked);

    public string OptionsSummary => CheckedOptions == 0
        ? "Seçenek bağlı değil"
        : string.Join(", ", GroupToggles.Where(g => g.IsChecked).Select(g => g.Name));

    /// <summary>
    /// Computed on each read and raises no change notification of its own, so a view must re-query
    /// it.
    /// </summary>
    public bool IsDirty => Signature() != _baseline;

    internal void MarkClean() => _baseline = Signature();

    private string Signature() =>
        string.Join('\u0001', Name, Price, Category?.Id, TaxRate?.Id, Barcode, ShortCode,
            IsOpenPrice, IsWeighed, ScalePlu, IsActive, Description, DeliveryPrice, TakeAwayPrice,
            PrinterPicker is { } picker ? string.Join("|", picker.RequestStations) : KitchenStation,
            string.Join("|", PortionRows.Select(p => $"{p.Id}:{p.Name}:{p.Price}:{p.DeliveryPrice}:{p.TakeAwayPrice}")),
            string.Join("|", GroupToggles.Where(g => g.IsChecked).Select(g => g.Group.Id)));

    /// <summary>
    /// Ignores which toggle property changed; any change refreshes both option texts.
    /// </summary>
    private void RaiseOptions(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(OptionsTabText));
        OnPropertyChanged(nameof(OptionsSummary));
    }

    [ObservableProperty]
    private Guid? _id;

    public bool IsNew => Id is null;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _price = "0";

    [ObservableProperty]
    private CategoryDto? _category;

    [ObservableProperty]
    private TaxRateDto? _taxRate;

    [ObservableProperty]
    private string? _barcode;

    [ObservableProperty]
    private string? _shortCode;

    [ObservableProperty]
    private bool _isOpenPrice;

    [ObservableProperty]
    private bool _isWeighed;

    [ObservableProperty]
    private string? _scalePlu;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private string? _imageUrl;

    [ObservableProperty]
    private BitmapSource? _image;

    public bool HasImage => ImageUrl is not null;

    [ObservableProperty]
    private bool _showAdvanced;

    [ObservableProperty]
    private bool _showOptionTemplates;

    public List<PortionRequest> Portions { get; set; } = [];

    public List<Guid> ModifierGroupIds { get; set; } = [];

    public ObservableCollection<PortionEditRow> PortionRows { get; } = new();

    public ObservableCollection<GroupToggle> GroupToggles { get; } = new();

    internal void LoadEditors(IEnumerable<ModifierGroupDto> groups)
    {
        // Cleared first so that repeated loads rebuild the rows instead of appending.
        PortionRows.Clear();

        // Rows follow SortOrder. Prices are written with at most two decimals and trailing zeros
        // dropped, so 12.50 shows as 12.5 with the Money.Turkish separator.
        foreach (var p in Portions.OrderBy(p => p.SortOrder))
        {
            PortionRows.Add(new PortionEditRow(
                p.Id,
                p.Name,
                p.Price.ToString("0.##", Money.Turkish)));
        }

        GroupToggles.Clear();

        // An inactive group is kept only when the product already links to it, so an existing link
        // stays visible. Its checked state comes from ModifierGroupIds.
        foreach (var g in groups.Where(g => g.IsActive || ModifierGroupIds.Contains(g.Id))
                                .OrderBy(g => g.SortOrder))
        {
            GroupToggles.Add(new GroupToggle(g, ModifierGroupIds.Contains(g.Id)));
        }

        foreach (var toggle in GroupToggles)
        {
            toggle.PropertyChanged += RaiseOptions;
        }

        // Toggles added to the collection later get the same handler, and every collection change
        // also refreshes the option texts.
        GroupToggles.CollectionChanged += (_, e) =>
        {
            foreach (var toggle in e.NewItems?.OfType<GroupToggle>() ?? [])
            {
                toggle.PropertyChanged += RaiseOptions;
            }

            RaiseOptions(null, new System.ComponentModel.PropertyChangedEventArgs(null));
        };

        // The baseline is taken after the rows are built, so freshly loaded values count as clean
        // and only later edits make IsDirty true.
        MarkClean();
    }
}
