/*
 * Builds a product picker from a MenuIndex. Load fills the category tiles, and then either the
 * selected category or a non-blank search decides which products are shown. PickAsync hands the
 * chosen product to the callback given to the constructor. Open-price products are left out of the
 * category list and every product list. Tiles are cached by product id, so later categories and
 * searches reuse the same tile objects until the next Load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Ürün seçici: kategori → ürün → sepet. Açık fiyatlı ürünler listede gösterilmez.
/// </summary>
public sealed partial class ProductPickerViewModel(Func<ProductDto, Task> picked) : ObservableObject
{
    /// <summary>
    /// This cache of tiles per product id is cleared on Load, because each tile takes its colour
    /// and options flag from the current menu.
    /// </summary>
    private readonly Dictionary<Guid, ProductTileViewModel> _tiles = [];

    public ObservableCollection<CategoryTileViewModel> Categories { get; } = [];

    [ObservableProperty]
    public partial CategoryTileViewModel? SelectedCategory { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<ProductTileViewModel> Products { get; set; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    public MenuIndex? Menu { get; private set; }

    public bool MenuMissing => Menu is null;

    public void Load(MenuIndex? menu)
    {
        Menu = menu;
        _tiles.Clear();
        Categories.Clear();
        if (menu is not null)
            foreach (var category in menu.Categories.Where(c => menu.ProductsOf(c.Id).Any(p => !p.IsOpenPrice)))
                Categories.Add(new CategoryTileViewModel(category));

        SelectedCategory = Categories.FirstOrDefault();
        OnPropertyChanged(nameof(MenuMissing));
        // With no categories and none selected before, SelectedCategory stays null and no change
        // callback fires, so the old products are cleared here.
        if (SelectedCategory is null) Products = [];
        // An active search is run again against the new menu.
        if (!string.IsNullOrWhiteSpace(SearchText)) OnSearchTextChanged(SearchText);
    }

    private void Show(IEnumerable<ProductDto> products) =>
        Products = products.Where(p => !p.IsOpenPrice)
            .Select(p => _tiles.TryGetValue(p.Id, out var tile) ? tile : _tiles[p.Id] = new ProductTileViewModel(p, Menu!.ColorOf(p), Menu.NeedsOptions(p)))
            .ToList();

    partial void OnSelectedCategoryChanged(CategoryTileViewModel? oldValue, CategoryTileViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
        if (string.IsNullOrWhiteSpace(SearchText))
            Show(newValue is not null && Menu is not null ? Menu.ProductsOf(newValue.Id) : []);
    }

    partial void OnSearchTextChanged(string value)
    {
        if (Menu is null) return;
        if (string.IsNullOrWhiteSpace(value))
        {
            // Replaying the change with a null old value redraws the selected category's products
            // and touches no other tile's selection.
            OnSelectedCategoryChanged(null, SelectedCategory);
            return;
        }
        Show(Menu.Search(value, 60));
    }

    [RelayCommand]
    private void SelectCategory(CategoryTileViewModel category)
    {
        // Clearing the search first restores the current category's list, which still matters when
        // the next assignment sets the same category and raises no change.
        SearchText = string.Empty;
        SelectedCategory = category;
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;

    /// <summary>Seçilen ürünü sepete iletir.</summary>
    [RelayCommand]
    private Task PickAsync(ProductTileViewModel? tile) => tile is null ? Task.CompletedTask : picked(tile.Product);
}
