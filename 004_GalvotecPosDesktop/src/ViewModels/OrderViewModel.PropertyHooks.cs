/*
 * Property-change hooks for the order page keep tile highlighting and the product grid in step.
 * Category and line hooks move IsSelected from the old item to the new one, and category or search
 * hooks refill Products from the cached menu, which in turn raises SearchHeader.
 */
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class OrderViewModel : PageViewModel, ITextInputTarget
{
    partial void OnProductsChanged(IReadOnlyList<ProductTileViewModel> value)
    {
        // Replacing the product list re-notifies SearchHeader so its binding refreshes.
        OnPropertyChanged("SearchHeader");
    }

    partial void OnSelectedCategoryChanged(CategoryTileViewModel? oldValue, CategoryTileViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
        // While a search is active, picking a category only moves the highlight and leaves the
        // results shown.
        if (string.IsNullOrEmpty(SearchText))
            ShowCategory(newValue);
    }

    /// <summary>
    /// Arama metni değiştikçe menü önbelleğinden en fazla 60 ürün listelenir. Boş metin veya
    /// çarpan girişi ("3x" gibi) seçili kategoriye döner.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        MenuIndex? menu = _menu.Current;
        // Until the menu cache is loaded, typing has no effect.
        if (menu is null)
            return;
        if (string.IsNullOrWhiteSpace(value) || SalesMath.TryParseMultiplier(value, out _))
        {
            ShowCategory(SelectedCategory);
            return;
        }
        // Assigning Products here runs OnProductsChanged.
        Products = menu.Search(value, 60).Select(p => TileOf(p, menu)).ToList();
    }

    partial void OnSelectedLineChanged(OrderLineViewModel? oldValue, OrderLineViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }
}
