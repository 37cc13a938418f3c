/*
 * Lets the user pick a ready-made menu template, choose which of its products to keep, and create
 * them in bulk. Select rebuilds Groups from the chosen template. Every item row calls back into
 * Changed when it is ticked or unticked, so the count and button text stay current. ApplyAsync
 * builds the request and sends it with an idempotency token. The token is kept after a failure and
 * dropped after success or a new template choice. It then reloads the owner, selects the first
 * created category and returns it to editor mode.
 */
using System.Collections.ObjectModel;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Hazır menü seçicide tek satır.</summary>
public sealed partial class TemplateChoice(MenuTemplate template) : ObservableObject
{
    public MenuTemplate Template { get; } = template;

    public string Name => Template.Name;

    public string Description => Template.Description;

    public string Glyph => Template.Glyph;

    /// <summary>
    /// For example, a template with 4 categories and 30 products shows "4 kategori · 30 ürün".
    /// </summary>
    public string CountText => $"{Template.Categories.Count} kategori · {Template.ProductCount} ürün";

    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class TemplateItemRow(MenuTemplateProduct product, Action changed) : ObservableObject
{
    /// <summary>
    /// Called on every IsSelected change, so the panel can refresh its totals.
    /// </summary>
    private readonly Action _changed = changed;

    [ObservableProperty]
    private string _name = product.Name;

    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>
    /// Shows the template price in Turkish format with up to two decimals. For example, 85.50
    /// becomes "85,5" and 85 becomes "85".
    /// </summary>
    [ObservableProperty]
    private string _priceText = product.Price.ToString("0.##", Money.Turkish);

    partial void OnIsSelectedChanged(bool value) => _changed();
}

public sealed partial class TemplateCategoryRow(MenuTemplateCategory category, Action changed) : ObservableObject
{
    public string Name { get; } = category.Name;

    public string Color { get; } = category.Color;

    public IReadOnlyList<TemplateItemRow> Items { get; } =
        category.Products.Select(p => new TemplateItemRow(p, changed)).ToList();

    [RelayCommand]
    private void ToggleAll()
    {
        // If any item is unticked, every item is ticked. Only a fully ticked category is cleared.
        // For example, 2 of 3 ticked gives all 3 ticked. Each assignment fires the change
        // callback.
        var all = Items.Any(i => !i.IsSelected);

        foreach (var item in Items)
        {
            item.IsSelected = all;
        }
    }
}

public sealed partial class MenuTemplatePanel(MenuAdminSection owner) : ObservableObject
{
    private readonly MenuAdminSection _owner = owner;

    public ObservableCollection<TemplateCategoryRow> Groups { get; } = [];

    public IReadOnlyList<TemplateChoice> Choices { get; } =
        MenuTemplates.All.Select(t => new TemplateChoice(t)).ToList();

    /// <summary>
    /// Pending idempotency token, so retrying after a failure reuses the same token for the same
    /// request.
    /// </summary>
    private IdempotencyToken? _token;

    [ObservableProperty]
    private TemplateChoice? _selected;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Recomputed on each read and raised through Changed.
    /// </summary>
    public int SelectedCount => Groups.Sum(g => g.Items.Count(i => i.IsSelected));

    public string ApplyText => $"Menüyü oluştur ({SelectedCount} ürün)";

    internal void Open()
    {
        Error = null;

        // The first choice is selected only when nothing is selected yet, so reopening keeps the
        // earlier choice and ticks.
        if (Selected is null)
        {
            Select(Choices[0]);
        }
    }

    [RelayCommand]
    private void Select(TemplateChoice? choice)
    {
        if (choice is null)
        {
            return;
        }

        // Leaves exactly the chosen entry marked as selected.
        foreach (var other in Choices)
        {
            other.IsSelected = ReferenceEquals(other, choice);
        }

        Selected = choice;
        Groups.Clear();

        foreach (var category in choice.Template.Categories)
        {
            Groups.Add(new TemplateCategoryRow(category, Changed));
        }

        // A new template gives a different request, so the old token is dropped.
        _token = null;
        Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ApplyText));
    }

    /// <summary>
    /// Skips unticked items and items with blank names. The first price that does not parse, or is
    /// negative, stops the build with that item's name in the error. Categories left with no
    /// products are omitted, and an empty result is an error.
    /// </summary>
    internal MenuBulkRequest? BuildRequest(out string? error)
    {
        error = null;
        var categories = new List<MenuBulkCategory>();

        foreach (var category in Groups)
        {
            var products = new List<MenuBulkProduct>();

            foreach (var item in category.Items.Where(i => i.IsSelected && !string.IsNullOrWhiteSpace(i.Name)))
            {
                if (!Money.TryParse(item.PriceText, out var price) || price < 0)
                {
                    error = $"{item.Name.Trim()}: Fiyatı rakamla yazın, örnek: 85 ya da 85,50.";

                    return null;
                }

                products.Add(new MenuBulkProduct { Name = item.Name.Trim(), Price = price });
            }

            if (products.Count > 0)
            {
                categories.Add(new MenuBulkCategory { Name = category.Name, Color = category.Color, Products = products });
            }
        }

        if (categories.Count == 0)
        {
            error = "En az bir ürün seçin.";

            return null;
        }

        return new MenuBulkRequest { Categories = categories };
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // The read-only check comes before any validation or network call.
        if (!_owner.CanWrite)
        {
            Error = Resources.Strings.Lic_ReadOnly;
            return;
        }

        var request = BuildRequest(out var error);

        if (request is null)
        {
            Error = error;
            return;
        }

        Error = null;
        // A token is created only when none is pending.
        _token ??= IdempotencyToken.New();

        MenuBulkResultDto? result = null;
        var token = _token;

        // Returns on a failed run or a null result and leaves _token set for the next attempt.
        if (!await _owner.Runner(async ct =>
                result = await IdempotentRetry.RunAsync(token, t => _owner.Context.Api.ApplyMenuBulkAsync(request, t, ct), null, ct))
            || result is null)
        {
            return;
        }

        _token = null;

        // The name is taken before the reload, then matched case-insensitively against the
        // reloaded categories.
        var firstName = request.Categories[0].Name;
        await _owner.ReloadAsync();

        var first = _owner.Categories.FirstOrDefault(c => string.Equals(c.Name, firstName, StringComparison.CurrentCultureIgnoreCase));

        if (first is not null)
        {
            _owner.SelectedCategory = first;
        }

        _owner.Mode = MenuMode.Editor;
        // The skipped-product count is added only when it is above zero.
        _owner.Message = $"Menü hazır: {result.CategoriesAdded} kategori, {result.ProductsAdded} ürün eklendi."
                        + (result.ProductsSkipped > 0 ? $" {result.ProductsSkipped} ürün zaten vardı, atlandı." : string.Empty);

        // Offers library images for every product name that was sent, including ones the server
        // skipped.
        await _owner.OfferLibraryImagesAsync(request.Categories.SelectMany(c => c.Products).Select(p => p.Name));
    }

    [RelayCommand]
    private void Back() => _owner.Mode = MenuMode.Editor;
}
