using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// One button on the terminal keypad. Built once per catalog load, when
/// the menu changes.
/// </summary>
public sealed partial class CategoryTileViewModel : ObservableObject
{
    public CategoryTileViewModel(CategoryDto category) => Category = category;

    private CategoryTileViewModel()
    {
        // This tile is built with FavoritesId, so IsFavorites is true only for tiles made by
        // Favorites().
        Category = new CategoryDto(FavoritesId, "Sık satılanlar", -1, null, null, true, null);
    }

    /// <summary>
    /// The terminal's "Sık satılanlar" tile.
    /// Synthetic — no backend can produce it, and the keyboards bank
    /// keeps treating real categories only.
    /// </summary>
    public static CategoryTileViewModel Favorites() => new();

    public CategoryDto Category { get; }
    public Guid Id => Category.Id;
    public string Name => Category.Name;
    public string? Color => Category.Color;

    /// <summary>True on the synthetic Favorites tile.</summary>
    public bool IsFavorites => Id == FavoritesId;

    /// <summary>All-zero is reserved — .NET returns it for a default span
    /// read, and no row can hold it under SQLite's text collation.</summary>
    public static readonly Guid FavoritesId = new("f0f0f0f0-0000-4000-8000-00000000fa00");

    [ObservableProperty] private bool _isSelected;
}

/// <summary>One product on the keypad.</summary>
public sealed partial class ProductTileViewModel : ObservableObject
{
    /// <param name="hasOptions">Decides at construction — the keypad
    /// builds a fresh tile on every catalog load, so the answer cannot go
    /// stale, and layout fitting must never await a product fetch just to
    /// learn whether a tile wants two grid cells.</param>
    public ProductTileViewModel(ProductDto product, string? color, bool hasOptions)
    {
        Product = product;
        Color = color;
        HasOptions = hasOptions;
        // An open price shows its label in place of an amount. Several portions show the cheapest
        // with "+": for example, portions of 45 and 60 show the formatted 45 followed by "+". With
        // no portions, the tile falls back to the product's own price.
        PriceText = product.IsOpenPrice
            ? Strings.Order_OpenPrice
            : product.Portions.Count > 1
                ? Money.Format(product.Portions.Min(p => p.Price), "TRY") + "+"
                : Money.Format(product.Portions.FirstOrDefault()?.Price ?? product.Price, "TRY");
    }

    public ProductDto Product { get; }
    public string Name => Product.Name;

    /// <summary>The open-price label for an open-price product, so the tile
    /// prints that where the amount would be. Several portions read "from"
    /// the cheapest one; a single fixed price is exact.</summary>
    public string PriceText { get; }
    public string? Color { get; }

    /// <summary>Decides the grid width and whether a click
    /// opens the variant chooser.</summary>
    public bool HasOptions { get; }

    /// <summary>The clerk-assigned code the numeric keyboard types against,
    /// trimmed; null for a product that carries none.</summary>
    public string? ShortCode => string.IsNullOrWhiteSpace(Product.ShortCode) ? null : Product.ShortCode.Trim();

    public bool IsInOrder => InOrderQuantity > 0;
    /// <summary>
    /// The format drops trailing zeros, so 2 shows as "2" and at most three decimals appear.
    /// </summary>
    public string InOrderText => InOrderQuantity.ToString("0.###", Money.Turkish);
    public bool HasPhoto => Photo is not null;
    /// <summary>
    /// The first letter or digit of the name, upper-cased; a name with neither shows "?".
    /// </summary>
    public string Initial => Name.FirstOrDefault(char.IsLetterOrDigit) is var c && c != default
        ? char.ToUpper(c, Money.Turkish).ToString() : "?";

    /// <summary>The desaturate-and-dim overlay, drawn
    /// over this tile's photo only while the product is 86. Null for
    /// every tile that is selling or photo-less — the converter renders
    /// the absence, so no branch runs in the visual tree.</summary>
    public System.Windows.Media.ImageSource? SoldOutPhoto
    {
        get
        {
            // Only a bitmap photo can be dimmed. Any other image source, or a tile that is
            // selling, gets no overlay.
            if (!IsSoldOut || Photo is not System.Windows.Media.Imaging.BitmapSource source)
                return null;
            // The dimmed image is cached against the photo instance it came from. Toggling
            // sold-out reuses it, and only a new Photo recomputes it.
            if (!ReferenceEquals(_soldOutSource, source))
            {
                _soldOutPhoto = SoldOutImage.From(source, 0.62);
                _soldOutSource = source;
            }
            return _soldOutPhoto;
        }
    }

    private System.Windows.Media.ImageSource? _soldOutPhoto;
    private System.Windows.Media.ImageSource? _soldOutSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInOrder), nameof(InOrderText))]
    private decimal _inOrderQuantity;

    /// <summary>
    /// Changing the photo re-notifies SoldOutPhoto so the overlay follows the new image.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPhoto), nameof(SoldOutPhoto))]
    private System.Windows.Media.ImageSource? _photo;

    /// <summary>When true the whole menu switches live: this tile greys,
    /// and every sibling KeyPage repaints on its own change signal
    /// — never a dialog for a sold-out press.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SoldOutPhoto))]
    private bool _isSoldOut;

    /// <summary>Disables the tile under its own request while a toggle is
    /// in flight — a second press cannot queue before the official state
    /// has come back.</summary>
    [ObservableProperty] private bool _isAvailabilityBusy;
}
