using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// The menu snapshot indexed for the till: active categories and products in display order,
/// lookups by id, code and scale label, search and prices.
/// </summary>
public sealed class MenuIndex
{
    private readonly Dictionary<Guid, ProductDto> _products;
    private readonly Dictionary<Guid, IReadOnlyList<ProductDto>> _byCategory;
    private readonly Dictionary<Guid, ModifierGroupDto> _groups;
    private readonly Dictionary<Guid, CategoryDto> _categories;

    public MenuIndex(MenuSnapshotDto snapshot)
    {
        Snapshot = snapshot;
        Categories = snapshot.Categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        _categories = snapshot.Categories.ToDictionary(c => c.Id);
        _products = snapshot.Products.Where(p => p.IsActive).ToDictionary(p => p.Id);
        _byCategory = _products.Values
            .GroupBy(p => p.CategoryId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProductDto>)g.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList());
        _groups = snapshot.ModifierGroups.Where(g => g.IsActive).ToDictionary(g => g.Id);
    }

    public MenuSnapshotDto Snapshot { get; }

    public string Version => Snapshot.Version;

    public IReadOnlyList<CategoryDto> Categories { get; }

    public int ProductCount => _products.Count;

    public ProductDto? Product(Guid id) => _products.GetValueOrDefault(id);

    public IReadOnlyList<ProductDto> ProductsOf(Guid categoryId) =>
        _byCategory.TryGetValue(categoryId, out var list) ? list : [];

    public IReadOnlyList<ProductDto> ProductsIn(Guid categoryId) => ProductsOf(categoryId);

    public IReadOnlyList<Guid> ModifierGroupIdsOf(Guid productId) =>
        Product(productId)?.ModifierGroupIds.Where(_groups.ContainsKey).ToList() ?? [];

    public IReadOnlyList<ModifierGroupDto> GroupsOf(ProductDto product) =>
        product.ModifierGroupIds.Where(_groups.ContainsKey).Select(id => _groups[id]).OrderBy(g => g.SortOrder).ToList();

    /// <summary>The product opens the options dialog: a choice of portions, option groups or an open price.</summary>
    public bool NeedsOptions(ProductDto product) =>
        product.Portions.Count > 1 || product.IsOpenPrice || GroupsOf(product).Count > 0;

    /// <summary>The tile colour: the product's category colour.</summary>
    public string ColorOf(ProductDto product) =>
        _categories.TryGetValue(product.CategoryId, out var c) ? c.Color : string.Empty;

    /// <summary>A product whose barcode or short code is exactly the text.</summary>
    public ProductDto? FindExact(string text)
    {
        var t = text.Trim();
        return t.Length == 0 ? null : _products.Values.FirstOrDefault(p =>
            string.Equals(p.Barcode, t, StringComparison.Ordinal) || string.Equals(p.ShortCode, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Products whose name, code or barcode holds the text (folded), at most <paramref name="max"/>.</summary>
    public IReadOnlyList<ProductDto> Search(string text, int max)
    {
        var term = Fold(text);
        if (term.Length == 0) return [];
        return _products.Values
            .Where(p => Fold(p.Name).Contains(term, StringComparison.Ordinal)
                || p.ShortCode?.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase) == true
                || p.Barcode?.StartsWith(text.Trim(), StringComparison.Ordinal) == true)
            .OrderBy(p => Fold(p.Name).StartsWith(term, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(p => p.Name)
            .Take(max)
            .ToList();
    }

    /// <summary>Reads a scale label into a weighed product and its weight; null when the label is not a scale label.</summary>
    public ScaleMatch? FindByScaleBarcode(string code)
    {
        var settings = Snapshot.ScaleBarcode ?? ScaleBarcodeStandard.Default;
        if (!ScaleBarcodeStandard.TryRead(settings, code, out var plu, out var kind, out var value)) return null;
        var product = _products.Values.FirstOrDefault(p => p.IsWeighed && p.ScalePlu?.TrimStart('0') == plu);
        if (product is null) return new ScaleMatch(null!, 0m, $"Terazi etiketindeki ürün ({plu}) menüde yok.");
        var kg = kind == ScaleValueKind.Weight ? value : product.Price > 0 ? Math.Round(value / product.Price, 3) : 0m;
        if (kg <= 0) return new ScaleMatch(product, 0m, "Terazi etiketinde ağırlık yok.");
        if (kg > settings.MaxWeightKg) return new ScaleMatch(product, kg, $"Terazi etiketi {settings.MaxWeightKg} kg sınırını aşıyor.");
        return new ScaleMatch(product, kg, null);
    }

    /// <summary>Text folded for matching (Turkish letters to ASCII, lower case).</summary>
    public static string Fold(string text) => TextFold.Normalize(text);

    /// <summary>Line total: unit price times quantity, rounded to kuruş.</summary>
    public static decimal LineTotal(decimal unitPrice, decimal quantity) => Money.Round(unitPrice * quantity);

    /// <summary>Unit price: the open price when given, else the portion's (or product's) price, plus the options' deltas.</summary>
    public static decimal UnitPrice(ProductDto product, PortionDto? portion, IEnumerable<ModifierDto> modifiers, decimal? openPrice) =>
        (openPrice ?? portion?.Price ?? product.Price) + modifiers.Sum(m => m.PriceDelta);
}

/// <summary>A scale label read against the menu: the product, its weight in kg, or why it cannot be sold.</summary>
public sealed record ScaleMatch(ProductDto Product, decimal Quantity, string? Error);
