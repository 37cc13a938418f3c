/*
 * Wraps menu DTOs in bindable rows for the menu admin screen. Category rows pair a category with
 * its product count. Product rows derive display texts for price, portions, tax, printer, channel
 * prices and status from a product and its optional category. A palette and a swatch type supply
 * category colors. Product rows re-read everything through Apply whenever a new DTO arrives,
 * raising change notifications for the computed texts, and pass selection changes up through a
 * callback unless the selection is set silently.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Read-only row for one category; the product count comes from the caller rather than being
/// computed here, and CountText renders a count of 3 as "3 ürün".
/// </summary>
public sealed class MenuCategoryRow : ObservableObject
{
    public MenuCategoryRow(CategoryDto dto, int productCount)
    {
        Dto = dto;
        ProductCount = productCount;
    }

    public CategoryDto Dto { get; }

    public Guid Id => Dto.Id;
    public string Name => Dto.Name;
    public string? Color => Dto.Color;
    public bool IsActive => Dto.IsActive;
    public int ProductCount { get; }

    public string CountText => $"{ProductCount} ürün";
}

public sealed partial class MenuProductRow : ObservableObject
{
    private readonly CategoryDto? _category;
    private readonly string? _stockText;
    private readonly bool _showCategory;
    private readonly Action<MenuProductRow>? _selectionChanged;
    private readonly bool _noPrinter;
    /// <summary>
    /// True only while SetSelectedSilently runs, so OnIsSelectedChanged skips the selection
    /// callback.
    /// </summary>
    private bool _silent;

    /// <summary>
    /// Stations inherited from the category, used by PrinterText only when the product has no
    /// kitchen station of its own.
    /// </summary>
    private readonly IReadOnlyList<string> _groupStations;

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _priceText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeliveryIsEmpty))]
    private string _deliveryText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TakeAwayIsEmpty))]
    private string _takeAwayText = string.Empty;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _justSaved;

    public MenuProductRow(ProductDto dto, CategoryDto? category = null, string? stockText = null,
                           bool showCategory = false, IReadOnlyList<string>? groupStations = null,
                           bool noPrinter = false, bool selected = false,
                           Action<MenuProductRow>? selectionChanged = null)
    {
        _category = category;
        // An explicit list wins; otherwise the stations come from the category; with neither, the
        // list is empty and PrinterText falls back to "Seçilmedi".
        _groupStations = groupStations ?? (category is not null
            ? MenuAdminSection.StationsOf(category.KitchenStation, category.ExtraStations)
            : []);
        _noPrinter = noPrinter;
        _isSelected = selected;
        _selectionChanged = selectionChanged;
        _stockText = stockText;
        _showCategory = showCategory;
        // Apply runs last because it reads nothing but the DTO, and it sets Dto and every derived
        // text, so Dto is never null once construction ends.
        Apply(dto);
    }

    public ProductDto Dto { get; private set; }

    public Guid Id => Dto.Id;
    public string Name => Dto.Name;
    public IReadOnlyList<PortionDto> Portions => Dto.Portions;
    public bool HasPortions => Dto.Portions.Count > 0;

    /// <summary>
    /// Portions are sorted by SortOrder and joined with " · ", each shown as name plus price in the
    /// "0.##" format, which drops trailing zeros, so 12.50 prints as 12.5 with the separator
    /// Money.Turkish supplies.
    /// </summary>
    public string PortionText => string.Join(" · ",
        Dto.Portions.OrderBy(p => p.SortOrder).Select(p => $"{p.Name} {p.Price.ToString("0.##", Money.Turkish)}"));

    public string TaxText => $"%{Dto.TaxRatePercent.ToString("0.##", Money.Turkish)}";

    public string PrinterText
    {
        get
        {
            // Order of checks matters: the no-printer flag overrides everything, a product-level
            // station overrides the category group, and group stations get the "(grup)" suffix.
            if (_noPrinter) return "Yazıcı yok";
            if (!string.IsNullOrWhiteSpace(Dto.KitchenStation))
                return string.Join(" + ", MenuAdminSection.StationsOf(Dto.KitchenStation, Dto.ExtraStations));
            return _groupStations.Count > 0 ? $"{string.Join(" + ", _groupStations)} (grup)" : "Seçilmedi";
        }
    }

    /// <summary>
    /// Yazıcı kartındaki ipucu: yazıcı yoksa fişin nereye düştüğünü,
    /// varsa mevcut eşlemeyi söyler.
    /// </summary>
    public string PrinterTip => _noPrinter
        ? "Yazıcı seçilmedi. Bu ürünün sipariş fişi kasa yazıcısına düşer; mutfak görmez."
        : PrinterText;

    /// <summary>
    /// Yazıcı atanmamış ürün kartı için görünür bir uyarı.
    /// </summary>
    public bool HasPrinterWarning => _noPrinter;

    /// <summary>
    /// `IsSelected`'ı seçim geri çağrısını tetiklemeden (sessiz) setler.
    /// </summary>
    internal void SetSelectedSilently(bool value)
    {
        // The flag brackets the setter because the generated setter calls OnIsSelectedChanged
        // synchronously; if the value is unchanged, no change hook runs at all.
        _silent = true;
        IsSelected = value;
        _silent = false;
    }

    internal void ResetChannelTexts()
    {
        // Recomputes both channel texts from the current Dto; setting them also raises
        // DeliveryIsEmpty and TakeAwayIsEmpty through the generated notifications.
        DeliveryText = MenuAdminSection.ChannelText(Dto, OrderType.Delivery, null);
        TakeAwayText = MenuAdminSection.ChannelText(Dto, OrderType.TakeAway, null);
    }

    public string StockText => _stockText ?? string.Empty;

    public string SubText
    {
        get
        {
            // First match wins: portion count, then sold-out, then inactive; the category name
            // shows only when showCategory is set and a category exists.
            if (HasPortions) return $"{Dto.Portions.Count} porsiyon";
            if (Dto.SoldOutAt is not null) return "Tükendi";
            if (!Dto.IsActive) return "Satışta değil";
            return _showCategory ? _category?.Name ?? string.Empty : string.Empty;
        }
    }

    public bool DeliveryIsEmpty => DeliveryText.Length == 0;
    public bool TakeAwayIsEmpty => TakeAwayText.Length == 0;

    internal void Apply(ProductDto dto)
    {
        // Dto must be assigned first, since PriceText, the channel texts and all the computed
        // properties read it.
        Dto = dto;
        PriceText = dto.Price.ToString("0.##", Money.Turkish);
        ResetChannelTexts();
        IsActive = dto.IsActive;
        // These properties are computed from Dto and have no generated notifications, so a new DTO
        // only reaches the UI through these manual raises.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(HasPortions));
        OnPropertyChanged(nameof(PortionText));
        OnPropertyChanged(nameof(TaxText));
        OnPropertyChanged(nameof(PrinterText));
        OnPropertyChanged(nameof(SubText));
        OnPropertyChanged(nameof(HasSubText));
    }

    public bool HasSubText => SubText.Length > 0;

    /// <summary>Seçim değişikliğini üst katmana iletir.</summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (!_silent) _selectionChanged?.Invoke(this);
    }
}

/// <summary>Renk seçme ekranındaki hazır swatch'lardan biri (ad + Hex).</summary>
public sealed partial class ColorSwatch : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public ColorSwatch(string hex, string name)
    {
        Hex = hex;
        Name = name;
    }

    public string Hex { get; }
    public string Name { get; }
}

/// <summary>
/// Kategori rengi için hazır palet.
/// </summary>
public static class CategoryPalette
{
    /// <summary>
    /// Ten fixed colors; Next cycles through them by index.
    /// </summary>
    public static readonly IReadOnlyList<(string Hex, string Name)> Colors =
    [
        ("#C62828", "Kırmızı"), ("#EF6C00", "Turuncu"), ("#F9A825", "Sarı"),
        ("#2E7D32", "Yeşil"), ("#00838F", "Turkuaz"), ("#1565C0", "Mavi"),
        ("#6A1B9A", "Mor"), ("#AD1457", "Pembe"), ("#6D4C41", "Kahve"), ("#546E7A", "Gri"),
    ];

    /// <summary>
    /// Wraps any index onto the ten colors: 12 maps to slot 2 ("#F9A825") and -3 maps to slot 3.
    /// </summary>
    public static string Next(int index) => Colors[Math.Abs(index) % Colors.Count].Hex;
}

public sealed class ProductCardOverlay
{
    /// <summary>
    /// Holds only the section reference, so the overlay reaches all of its data through Section.
    /// </summary>
    public ProductCardOverlay(MenuAdminSection section) => Section = section;

    public MenuAdminSection Section { get; }
}
