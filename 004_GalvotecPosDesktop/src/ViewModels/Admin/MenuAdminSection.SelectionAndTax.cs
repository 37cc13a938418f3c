/*
 * Tracks the multi-selection of product rows, edits VAT rates through a chain of dialogs, and
 * reacts to the generated property-change hooks of the menu admin section. Row selection changes
 * flow into _selectedProducts through RowSelectionChanged, and RaiseSelection then refreshes the
 * derived counts and the header checkbox. The tax flow loads the rates and lets the user pick one
 * or a "new" tile. It then asks for a name and a whole percent, saves, and reloads while keeping
 * the current category. Most change hooks simply call FilterProducts, Rebuild or RaiseLayout, so
 * the grid follows the filter and mode flags.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Products;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.ViewModels.Inventory;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Ürün menüsü: kategori ızgarası + ürün ızgarası, ürün kartı yerinde açılır.
/// </summary>
public sealed partial class MenuAdminSection : AdminSection
{
    /// <summary>
    /// Counts products that would be visible under ShowInactive and that HasNoPrinter flags. Each
    /// product is passed with the category whose Id matches its CategoryId, or null when none
    /// matches.
    /// </summary>
    public string NoPrinterFilterText =>
        $"{"Yazıcısız"} ({_allProducts.Count(p => (p.IsActive || ShowInactive)
            && HasNoPrinter(p, _allCategories.FirstOrDefault(c => c.Id == p.CategoryId)))})";

    // ---- çoklu seçim ----

    internal IReadOnlyCollection<Guid> SelectedProductIds => _selectedProducts;
    public int SelectedProductCount => _selectedProducts.Count;
    public bool HasProductSelection => _selectedProducts.Count > 0;
    public string SelectedProductsText => $"{_selectedProducts.Count} ürün seçildi";

    /// <summary>Tümüne tıklayınca işaretsiz satır varsa hepsini seçer, hepsi seçiliyse seçimi kaldırır.</summary>
    public bool AllRowsSelected
    {
        // An empty grid reports false, so the header checkbox is not shown as checked when there
        // are no rows.
        get => Products.Count > 0 && Products.All(r => r.IsSelected);
        set
        {
            // Only the rows currently in Products are changed, not every product in _allProducts.
            foreach (MenuProductRow r in Products) r.IsSelected = value;
            RaiseSelection();
        }
    }

    /// <summary>Satırın seçimi değişince yuvarlağın kendisi değil, kümede ve başlıkta çıkanlar güncellenir.</summary>
    internal void RowSelectionChanged(MenuProductRow row)
    {
        if (row.IsSelected) _selectedProducts.Add(row.Id);
        else _selectedProducts.Remove(row.Id);

        RaiseSelection();
    }

    [RelayCommand]
    internal void ClearProductSelection()
    {
        _selectedProducts.Clear();
        // The id set is emptied first, and then rows are reset through SetSelectedSilently. Any
        // pending bulk action is cancelled because nothing is left for it to act on.
        foreach (MenuProductRow r in Products) r.SetSelectedSilently(false);
        Bulk.CancelCommand.Execute(null);
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(SelectedProductCount));
        OnPropertyChanged(nameof(HasProductSelection));
        OnPropertyChanged(nameof(SelectedProductsText));
        OnPropertyChanged(nameof(AllRowsSelected));
    }

    [RelayCommand]
    private async Task ManageTaxRatesAsync()
    {
        if (!Guard()) return;

        Error = null;
        IReadOnlyList<TaxRateDto> all = [];
        // If Run reports failure, the method stops here and no dialog is shown.
        if (!await Run(async ct => all = await Ctx.Api.GetTaxRatesAsync(ct))) return;

        // Rates are sorted ascending and formatted with "0.##", so 20, 1 and 10 show as %1, %10,
        // %20, and 10.00 drops its zeros. The last tile has a null Rate, which later means "create
        // new".
        List<TaxRateChoice> choices = [.. all.OrderBy(t => t.RatePercent)
            .Select(t => new TaxRateChoice(t, t.Name, "%" + t.RatePercent.ToString("0.##", Money.Turkish))),
            new TaxRateChoice(null, "Yeni oran ekle", null)];

        var picked = await Ctx.Dialogs.PickTileAsync("KDV oranları: düzenlemek için seçin", choices,
            c => c.Text, c => c.Detail);
        if (picked is null) return;

        // A null result means the dialog was cancelled, so the method returns without an error. A
        // blank name sets an error instead.
        var name = await Ctx.Dialogs.AskTextAsync("KDV oranının adı", picked.Rate?.Name, maxLength: 40);
        if (name is null) return;

        if (string.IsNullOrWhiteSpace(name))
        {
            Error = "KDV oranına ad yazın.";
            return;
        }

        var amount = await Ctx.Dialogs.AskAmountAsync("KDV oranı", picked.Rate?.RatePercent, allowDecimal: false,
            "Yüzde olarak yazın, örneğin 10.");
        if (amount is null) return;

        // Both 0 and 100 are accepted.
        if (amount < 0m || amount > 100m)
        {
            Error = "KDV oranı yüzde 0 ile 100 arasında olmalı.";
            return;
        }

        var request = new TaxRateRequest
        {
            Name = name.Trim(),
            RatePercent = amount.Value,
            IsActive = picked.Rate?.IsActive ?? true
        };

        TaxRateDto? saved = null;
        // A null Id for the "new" tile makes the save create a rate rather than update one.
        if (!await Run(async ct => saved = await Ctx.Api.SaveTaxRateAsync(picked.Rate?.Id, request, ct)) || saved is null)
            return;

        // The reload passes the current category id so the same category stays selected
        // afterwards.
        await ReloadAsync(SelectedCategory?.Dto.Id);
        Message = string.Format("{0} kaydedildi.", saved.Name);
    }

    partial void OnModeChanged(MenuMode value)
    {
        RaiseLayout();
    }

    partial void OnSelectedCategoryChanged(MenuCategoryRow? value)
    {
        // Picking a real category leaves "all categories" mode. The null guard stops
        // OnShowAllCategoriesChanged, which sets SelectedCategory to null, from switching the mode
        // straight back off.
        if (value is not null && ShowAllCategories) ShowAllCategories = false;

        if (ShowCategoryPhoto)
            CategoryPhoto.LoadAsync(value?.Id, value?.Name, QrCategoryState(value?.Id), default);

        OnPropertyChanged(nameof(CategoryPhotoVisible));
        FilterProducts();
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HeaderText));

        if (Mode == MenuMode.PriceChange) Prices.Refresh();
    }

    partial void OnEditingChanged(ProductEditModel? value)
    {
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanCardDelete));
        OnPropertyChanged(nameof(RouteText));

        // Moving to any tab other than Recipe, or closing the card, hides the recipe editor.
        if (value?.Tab != ProductCardTab.Recipe) ShowRecipeEditor = false;
    }

    partial void OnShowInactiveChanged(bool value)
    {
        Rebuild();
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(SearchIsEmpty));
        FilterProducts();
    }

    partial void OnShowAllCategoriesChanged(bool value)
    {
        // Turning "all categories" off with nothing selected falls back to the first category, or
        // stays null if there are none.
        if (value) SelectedCategory = null;
        else if (SelectedCategory is null) SelectedCategory = Categories.FirstOrDefault();

        OnPropertyChanged(nameof(HeaderText));
        FilterProducts();
    }

    partial void OnFilterSoldOutChanged(bool value)
    {
        FilterProducts();
    }

    partial void OnFilterNoStockChanged(bool value)
    {
        FilterProducts();
    }

    partial void OnFilterNoPhotoChanged(bool value)
    {
        FilterProducts();
    }

    partial void OnCategoryFormOpenChanged(bool value)
    {
        RaiseLayout();
        OnPropertyChanged(nameof(CategoryPhotoVisible));
    }

    partial void OnCategoryFormIsNewChanged(bool value)
    {
        OnPropertyChanged(nameof(CategoryFormTitle));
    }

    partial void OnCategoryColorChanged(string value)
    {
        // The comparison ignores case, so "#FFAA00" marks a swatch stored as "#ffaa00". Every
        // other swatch is unmarked.
        foreach (ColorSwatch s in Palette)
            s.IsSelected = string.Equals(s.Hex, value, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnFilterNoPrinterChanged(bool value)
    {
        FilterProducts();
    }
}
