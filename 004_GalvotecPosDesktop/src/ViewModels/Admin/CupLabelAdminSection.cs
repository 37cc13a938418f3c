/*
 * Backs the cup-label settings tab. LoadAsync pulls printing settings, the business name,
 * cup-label settings, categories and products from the API, then ApplySettings pushes the settings
 * DTO into the observable fields while the _applying flag holds back redraws. After that, any
 * property change goes through the OnPropertyChanged override into RenderPreview, which calls
 * BuildSettings to validate the text fields and then draws a sample label into PreviewImage or
 * sets PreviewError. The save and test-print commands reuse BuildSettings, and a completed save
 * reapplies the DTO the server returns. Per-product modes live in _allProducts, and Products is
 * refilled from it whenever the selected category changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Printing.Documents;
using Galvotec.Pos.Printing.Labels;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bardak etiketi sekmesi: yazıcı, boyut, şablon, görünen alanlar ve etiket basılacak
/// kategori/ürün seçimi.</summary>
public sealed partial class CupLabelAdminSection : AdminSection
{
    /// <summary>
    /// Value of the free-size entry in Sizes; when it is selected, BuildSettings parses WidthText
    /// and HeightText instead of looking up a preset.
    /// </summary>
    public const string CustomSizeKey = "custom";

    /// <summary>
    /// Logo from the receipt printing settings; when set it wins over OwnLogo in both LogoImage and
    /// the preview, and CanPickLogo becomes false.
    /// </summary>
    private MonoLogo _receiptLogo;
    /// <summary>
    /// True while ApplySettings writes fields, so RenderPreview and the OnPropertyChanged override
    /// return early instead of redrawing once per assignment against half-applied state.
    /// </summary>
    private bool _applying;

    /// <summary>
    /// The first entry is the off choice; LoadAsync re-adds it first after clearing, and
    /// BuildSettings maps that exact string to a null PrinterName.
    /// </summary>
    public ObservableCollection<string> PrinterChoices { get; } = new() { "Kapalı (etiket basılmaz)" };
    public ObservableCollection<CupLabelCategoryRow> Categories { get; } = [];
    public ObservableCollection<CupLabelProductRow> Products { get; } = [];

    /// <summary>Tüm ürünler; kategori seçilince <see cref="Products"/> bu listeden süzülür.</summary>
    private readonly List<CupLabelProductRow> _allProducts = [];

    /// <summary>
    /// Must equal the off entry of PrinterChoices character for character, because ApplySettings
    /// and BuildSettings compare by plain string equality.
    /// </summary>
    [ObservableProperty] private string _selectedPrinter = "Kapalı (etiket basılmaz)";
    [ObservableProperty] private CupLabelLanguage _language;

    public IReadOnlyList<EnumOption<CupLabelLanguage>> Languages { get; } = Enum.GetValues<CupLabelLanguage>()
        .Select(l => new EnumOption<CupLabelLanguage>(l, CupLabelTexts.LanguageText(l))).ToList();

    // Boyut: önceden tanımlı bir ölçü ya da özel. Özelde genişlik/yükseklik serbest girilir.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomSize))] private string _sizeKey = Key(50, 30);
    /// <summary>
    /// Sizes are kept as text so users can type either a comma or a period; TryMm accepts both.
    /// </summary>
    [ObservableProperty] private string _widthText = "50";
    [ObservableProperty] private string _heightText = "30";
    [ObservableProperty] private string _gapText = "2";
    [ObservableProperty] private string _marginText = "1,5";
    /// <summary>
    /// Only 203 or 300 is ever set; ApplySettings snaps stored values at 250, so 240 becomes 203
    /// and 250 becomes 300.
    /// </summary>
    [ObservableProperty] private int _dpi = 203;
    [ObservableProperty] private bool _rotate180;
    [ObservableProperty] private bool _invertColors;

    /// <summary>
    /// Preset values come from Key, so the 50×30 preset has the value "50x30" and matches the
    /// default _sizeKey; the custom option is appended last.
    /// </summary>
    public IReadOnlyList<EnumOption<string>> Sizes { get; } = CupLabelRules.Presets
        .Select(p => new EnumOption<string>(Key(p.Item1, p.Item2), CupLabelRules.SizeText(p.Item1, p.Item2)))
        .Append(new EnumOption<string>(CustomSizeKey, "Özel"))
        .ToList();

    public IReadOnlyList<EnumOption<int>> DpiChoices { get; } = [new(203, "203 dpi"), new(300, "300 dpi")];

    [ObservableProperty] private CupLabelTemplate _template = CupLabelTemplate.Classic;

    public IReadOnlyList<EnumOption<CupLabelTemplate>> Templates { get; } =
    [
        new(CupLabelTemplate.Simple, CupLabelTexts.TemplateText(CupLabelTemplate.Simple)),
        new(CupLabelTemplate.Classic, CupLabelTexts.TemplateText(CupLabelTemplate.Classic)),
        new(CupLabelTemplate.Modern, CupLabelTexts.TemplateText(CupLabelTemplate.Modern))
    ];

    [ObservableProperty] private bool _showBusinessName = true;
    [ObservableProperty] private bool _showDateTime = true;
    [ObservableProperty] private bool _showCounter = true;
    [ObservableProperty] private bool _showOrderNo = true;
    [ObservableProperty] private bool _showLogo;
    [ObservableProperty] private string _footerNote;

    [ObservableProperty] private CustomerNamePrompt _askCustomerName = CustomerNamePrompt.TakeAwayAndDelivery;

    public IReadOnlyList<EnumOption<CustomerNamePrompt>> AskChoices { get; } =
    [
        new(CustomerNamePrompt.Always, "Her zaman"),
        new(CustomerNamePrompt.TakeAwayAndDelivery, "Yalnız al götür ve paket"),
        new(CustomerNamePrompt.Never, "Sorma")
    ];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOwnLogo), nameof(LogoImage))] private MonoLogo _ownLogo;
    [ObservableProperty] private CupLabelCategoryRow _selectedCategory;
    [ObservableProperty] private BitmapSource _previewImage;
    [ObservableProperty] private string _previewError;

    /// <summary>
    /// Set when loading the cup-label settings reports that the server needs updating; it turns
    /// CanUse off and makes save and test print stop with a message.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUse))]
    private bool _needsServerUpdate;

    /// <summary>
    /// Last DTO from the server; BuildSettings copies it with a with-expression so fields this tab
    /// does not edit are sent back unchanged.
    /// </summary>
    private CupLabelSettingsDto _loaded = new();
    /// <summary>
    /// Stays as the fallback title on the preview when fetching the restaurant name throws
    /// ApiException.
    /// </summary>
    private string _businessName = "İşletme";

    public CupLabelAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base("Bardak etiketi", "\uE8EC", ctx, run) { }

    public bool IsCustomSize => SizeKey == CustomSizeKey;

    /// <summary>Fiş logosu kurulmuşsa etiket onu kullanır; o zaman etikete kendi logo dosyası seçtirmiyoruz.</summary>
    public bool HasReceiptLogo => _receiptLogo != null;
    public bool HasOwnLogo => OwnLogo != null;
    public bool CanPickLogo => !HasReceiptLogo;

    public BitmapSource LogoImage
    {
        get
        {
            var logo = _receiptLogo ?? OwnLogo;
            if (logo == null) return null;
            return LogoRasterizer.ToImage(logo.Width, logo.Height, logo.Base64);
        }
    }

    public bool CanUse => CanWrite && !NeedsServerUpdate;
    public bool HasSelectedCategory => SelectedCategory != null;
    public bool ShowCategoryHint => SelectedCategory == null;

    /// <summary>
    /// Invariant culture and at most one decimal give the same key whatever the UI culture, e.g.
    /// (62.5, 40) gives "62.5x40" and (50, 30) gives "50x30".
    /// </summary>
    private static string Key(double w, double h)
        => string.Create(CultureInfo.InvariantCulture, $"{w:0.#}x{h:0.#}");

    protected override async Task LoadAsync(CancellationToken ct)
    {
        var printing = await Ctx.Api.GetPrintingSettingsAsync(ct);
        var logo = printing.Receipt;
        // SafeBase64 turns malformed data into an empty array, and the next line then drops a logo
        // whose bytes are empty.
        _receiptLogo = logo != null && logo.HasLogo
            ? new MonoLogo(logo.LogoWidth, logo.LogoHeight, SafeBase64(logo.LogoData)) : null;
        if (_receiptLogo?.Data is { Length: 0 }) _receiptLogo = null;

        PrinterChoices.Clear();
        PrinterChoices.Add("Kapalı (etiket basılmaz)");
        // Label-kind printers are listed first, each group sorted by name in the current culture.
        foreach (var p in printing.Printers.OrderByDescending(p => p.Kind == PrinterKind.Label)
                     .ThenBy(p => p.Name, StringComparer.CurrentCulture))
            PrinterChoices.Add(p.Name);
        try { _businessName = (await Ctx.Api.GetSettingsAsync(ct)).RestaurantName; }
        catch (ApiException) { /* ad yoksa önizlemede genel başlık görünür */ }

        CupLabelSettingsDto settings;
        // If a server update is required, a default DTO is used so the rest of the page still
        // fills.
        try { settings = await Ctx.Api.GetCupLabelSettingsAsync(ct); NeedsServerUpdate = false; }
        catch (ApiException ex) when (ex.IsServerUpdateRequired)
        {
            NeedsServerUpdate = true;
            Message = "Bardak etiketi: Bu özellik sunucu güncellenince kullanılabilir. Sunucu bu gece kendiliğinden güncellenir.";
            settings = new CupLabelSettingsDto();
        }

        var categories = await Ctx.Api.GetCategoriesAsync(ct);
        var products = await Ctx.Api.GetProductsAsync(ct);
        _allProducts.Clear();
        // Mode is 1 when the id is in ProductOnIds, 2 when it is in ProductOffIds, and 0
        // otherwise; an id in both lists counts as 1.
        foreach (var p in products.OrderBy(p => p.Name, StringComparer.CurrentCulture))
            _allProducts.Add(new CupLabelProductRow(p.Id, p.CategoryId, p.Name,
                settings.ProductOnIds.Contains(p.Id) ? 1 : settings.ProductOffIds.Contains(p.Id) ? 2 : 0, RenderPreview));
        Categories.Clear();
        // Only active categories are shown, in SortOrder; each row starts switched on if its id is
        // in CategoryIds.
        foreach (var c in categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder))
            Categories.Add(new CupLabelCategoryRow(c.Id, c.Name, settings.CategoryIds.Contains(c.Id), RenderPreview));
        // Runs after PrinterChoices is refilled, because ApplySettings keeps the saved printer
        // only if it is in that list.
        ApplySettings(settings);
        // These depend on the plain field _receiptLogo, so their change notifications are raised
        // by hand.
        OnPropertyChanged(nameof(HasReceiptLogo));
        OnPropertyChanged(nameof(CanPickLogo));
        OnPropertyChanged(nameof(LogoImage));
    }

    internal void ApplySettings(CupLabelSettingsDto s)
    {
        _applying = true;
        try
        {
            _loaded = s;
            var printer = s.PrinterName;
            // A saved printer that is no longer listed falls back to the off choice.
            SelectedPrinter = printer != null && PrinterChoices.Contains(printer) ? printer : "Kapalı (etiket basılmaz)";
            Language = s.Language;
            var key = Key(s.WidthMm, s.HeightMm);
            // A stored size with no matching preset key selects the custom option, so its width
            // and height stay editable.
            SizeKey = Sizes.Any(o => o.Value == key) ? key : CustomSizeKey;
            // Formatted with "0.#", so the text fields show at most one decimal.
            WidthText = s.WidthMm.ToString("0.#", Money.Turkish);
            HeightText = s.HeightMm.ToString("0.#", Money.Turkish);
            GapText = s.GapMm.ToString("0.#", Money.Turkish);
            MarginText = s.MarginMm.ToString("0.#", Money.Turkish);
            // Snaps any stored DPI to one of the two DpiChoices.
            Dpi = s.Dpi >= 250 ? 300 : 203;
            Rotate180 = s.Rotate180;
            InvertColors = s.InvertColors;
            Template = s.Template;
            ShowBusinessName = s.ShowBusinessName;
            ShowDateTime = s.ShowDateTime;
            ShowCounter = s.ShowCounter;
            ShowOrderNo = s.ShowOrderNo;
            ShowLogo = s.ShowLogo;
            FooterNote = s.FooterNote;
            AskCustomerName = s.AskCustomerName;
            OwnLogo = s.HasOwnLogo ? new MonoLogo(s.LogoWidth, s.LogoHeight, SafeBase64(s.LogoData)) : null;
            // Same empty-data rule as for the receipt logo.
            if (OwnLogo?.Data is { Length: 0 }) OwnLogo = null;
        }
        finally
        {
            _applying = false;
        }
        // One redraw after the finally block has cleared _applying, replacing the redraws
        // suppressed during the assignments.
        RenderPreview();
    }

    private static byte[] SafeBase64(string s)
    {
        // Null is treated as empty, and malformed input returns an empty array instead of
        // throwing.
        try { return Convert.FromBase64String(s ?? string.Empty); }
        catch (FormatException) { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// Trims, turns commas into periods and parses with the invariant culture; the range is
    /// inclusive, so " 1,5 " with range 0–5 gives 1.5 and true, while "120" as a width gives false.
    /// </summary>
    private static bool TryMm(string text, double min, double max, out double value)
        => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float,
               CultureInfo.InvariantCulture, out value) && value >= min && value <= max;

    internal CupLabelSettingsDto BuildSettings()
    {
        double w, h;
        // Custom width must be 20–110 mm and height 15–100 mm; otherwise the preset is looked up
        // by key, and First throws if SizeKey matches no preset.
        if (IsCustomSize)
        {
            if (!TryMm(WidthText, 20, 110, out w) || !TryMm(HeightText, 15, 100, out h)) return null;
        }
        else
        {
            (w, h) = CupLabelRules.Presets.First(p => Key(p.Item1, p.Item2) == SizeKey);
        }
        // Gap may be 0–10 mm and margin 0–5 mm; any failure returns null, which callers report
        // with the size-range message.
        if (!TryMm(GapText, 0, 10, out var gap) || !TryMm(MarginText, 0, 5, out var margin)) return null;

        // Products in mode 0 go into neither list, so they follow their category's setting.
        var on = _allProducts.Where(p => p.Mode == 1).Select(p => p.Id).ToList();
        var off = _allProducts.Where(p => p.Mode == 2).Select(p => p.Id).ToList();
        return _loaded with
        {
            PrinterName = SelectedPrinter == "Kapalı (etiket basılmaz)" ? null : SelectedPrinter,
            Language = Language,
            WidthMm = w,
            HeightMm = h,
            GapMm = gap,
            MarginMm = margin,
            Dpi = Dpi,
            Rotate180 = Rotate180,
            InvertColors = InvertColors,
            Template = Template,
            ShowBusinessName = ShowBusinessName,
            ShowDateTime = ShowDateTime,
            ShowCounter = ShowCounter,
            ShowOrderNo = ShowOrderNo,
            ShowLogo = ShowLogo,
            FooterNote = string.IsNullOrWhiteSpace(FooterNote) ? null : FooterNote.Trim(),
            AskCustomerName = AskCustomerName,
            LogoWidth = OwnLogo?.Width ?? 0,
            LogoHeight = OwnLogo?.Height ?? 0,
            LogoData = OwnLogo?.Base64,
            CategoryIds = Categories.Where(c => c.IsOn).Select(c => c.Id).ToList(),
            ProductOnIds = on,
            ProductOffIds = off,
        };
    }

    /// <summary>
    /// Central trigger that redraws the preview after any user-visible settings change.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Önizlemenin kendisi ya da ondan türeyen özellikler değişince yeniden çizmeye gerek yok.
        if (_applying || e.PropertyName is nameof(PreviewImage) or nameof(PreviewError) or nameof(IsCustomSize)
            or nameof(Message) or nameof(IsLoaded) or nameof(SelectedCategory)
            or nameof(ShowCategoryHint) or nameof(NeedsServerUpdate) or nameof(CanUse)
            or nameof(LogoImage) or nameof(HasOwnLogo) or nameof(HasSelectedCategory)
            or nameof(HasReceiptLogo) or nameof(CanPickLogo)) return;
        // Picking a preset copies its numbers into WidthText and HeightText, so switching to
        // custom starts from them; those assignments re-enter this override and redraw again.
        if (e.PropertyName == nameof(SizeKey) && !IsCustomSize)
        {
            var (w, h) = CupLabelRules.Presets.FirstOrDefault(p => Key(p.Item1, p.Item2) == SizeKey);
            // The w > 0 check skips the default tuple that FirstOrDefault returns when no preset
            // matches.
            if (w > 0) { WidthText = w.ToString("0.#", Money.Turkish); HeightText = h.ToString("0.#", Money.Turkish); }
        }
        RenderPreview();
    }

    internal void RenderPreview()
    {
        if (_applying) return;
        var settings = BuildSettings();
        // The previous PreviewImage is kept here; only the error text changes.
        if (settings == null)
        {
            PreviewError = "Etiket boyutu 20–110 × 15–100 mm olmalı.";
            return;
        }
        if (!LabelFonts.IsSystemAvailable)
        {
            PreviewImage = null;
            PreviewError = "Önizleme için yazı tipi bulunamadı.";
            return;
        }
        var logo = _receiptLogo ?? OwnLogo;
        // MonoBitmapOf returns null when the logo dimensions and data do not fit, so a bad logo
        // just disappears from the preview.
        var logoBitmap = logo != null ? MonoBitmapOf(logo) : null;
        var layout = new CupLabelLayout
        {
            WidthMm = settings.WidthMm,
            HeightMm = settings.HeightMm,
            Dpi = settings.Dpi,
            MarginMm = settings.MarginMm,
            Style = settings.Template,
            ShowBusinessName = settings.ShowBusinessName,
            ShowDateTime = settings.ShowDateTime,
            ShowCounter = settings.ShowCounter,
            ShowOrderNo = settings.ShowOrderNo,
            ShowLogo = settings.ShowLogo,
            Logo = logoBitmap,
        };
        try
        {
            // RenderOverride, when set, replaces CupLabelRenderer, so the preview can be drawn
            // without the real renderer.
            var bmp = RenderOverride != null
                ? RenderOverride(Sample(settings.FooterNote), layout)
                : CupLabelRenderer.Render(Sample(settings.FooterNote), layout, null);
            // Rotation happens after rendering, so the preview matches the orientation the label
            // prints in.
            if (settings.Rotate180) bmp = LabelEncoder.Rotate180(bmp);
            PreviewImage = ToImage(bmp);
            PreviewError = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PreviewImage = null;
            PreviewError = "Önizleme çizilemedi. Ayarları kaydedebilir ve deneme etiketi basabilirsiniz.";
        }
    }

    /// <summary>
    /// Hook for a replacement renderer; when null, CupLabelRenderer.Render is used.
    /// </summary>
    internal Func<CupLabelData, CupLabelLayout, LabelBitmap> RenderOverride { get; set; }

    /// <summary>
    /// Fixed sample order used only for the preview; Index and Count feed the counter field, and
    /// SentAt is the current time.
    /// </summary>
    internal CupLabelData Sample(string footer) => new()
    {
        CustomerName = "Ayşe",
        DrinkName = "Latte",
        Options = ["Büyük", "Yulaf sütü", "Az şekerli"],
        OrderNo = 27,
        SentAt = DateTimeOffset.Now,
        Index = 1,
        Count = 2,
        BusinessName = _businessName,
        FooterNote = footer,
    };

    private static MonoBitmap MonoBitmapOf(MonoLogo logo)
    {
        try { return new MonoBitmap(logo.Width, logo.Height, logo.Data); }
        catch (ArgumentException) { return null; }
    }

    private static BitmapSource ToImage(LabelBitmap bmp)
    {
        // Önizlemede siyah bayt siyah: ters çevrilir ki mürekkep görünebilir olsun.
        var data = bmp.Data.Select(b => (byte)~b).ToArray();
        // The stride is the label's BytesPerRow and the resolution is a nominal 96 dpi; Freeze
        // makes the image immutable so the binding can use it freely.
        var img = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96, PixelFormats.BlackWhite, null, data, bmp.BytesPerRow);
        img.Freeze();
        return img;
    }

    [RelayCommand]
    private async Task PickLogoAsync()
    {
        var path = await Ctx.Dialogs.PickImageFileAsync();
        // An empty path means the dialog was cancelled.
        if (string.IsNullOrWhiteSpace(path)) return;
        // A successfully loaded logo also switches ShowLogo on and clears any earlier error
        // message.
        try { OwnLogo = LogoRasterizer.FromFile(path); ShowLogo = true; Message = null; }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { Message = "Görsel okunamadı; PNG ya da JPG seçin."; }
        // Redraws after both success and failure.
        RenderPreview();
    }

    [RelayCommand]
    private void ClearLogo()
    {
        OwnLogo = null;
        RenderPreview();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The read-only license check comes before the server and validation checks.
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        if (NeedsServerUpdate)
        { Message = "Bu özellik sunucu güncellenince kullanılabilir. Sunucu bu gece kendiliğinden güncellenir."; return; }
        var settings = BuildSettings();
        if (settings == null) { Message = "Etiket boyutu 20–110 × 15–100 mm olmalı."; return; }
        // Run returns true only when the work completed, so the success message is not shown on
        // failure.
        if (await Run(async ct =>
            {
                // Goes through the ManageSettings approval, and the DTO returned by the server is
                // reapplied so the form shows what was stored.
                var saved = await Ctx.Approvals.RunAsync(Permission.ManageSettings, "Bardak etiketi",
                    _ => Ctx.Api.SaveCupLabelSettingsAsync(settings, ct), false);
                if (saved.Completed && saved.Value is { } s) ApplySettings(s);
            }))
            Message = "Bardak etiketi ayarı kaydedildi.";
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        if (NeedsServerUpdate)
        { Message = "Bu özellik sunucu güncellenince kullanılabilir. Sunucu bu gece kendiliğinden güncellenir."; return; }
        var settings = BuildSettings();
        if (settings == null) { Message = "Etiket boyutu 20–110 × 15–100 mm olmalı."; return; }
        // The DTO's Enabled flag must be true before a test print request is sent.
        if (!settings.Enabled) { Message = "Önce etiket yazıcısını seçin."; return; }
        // Sends the current unsaved form values, so a test label can be printed before saving.
        if (await Run(ct => Ctx.Api.TestCupLabelAsync(new CupLabelTestRequest { Settings = settings }, ct)))
            Message = "Deneme etiketi yazıcıya gönderildi.";
    }

    /// <summary>
    /// Products holds the same row instances as _allProducts, so a mode changed in the filtered
    /// list is seen by BuildSettings; a null category leaves the list empty.
    /// </summary>
    partial void OnSelectedCategoryChanged(CupLabelCategoryRow value)
    {
        Products.Clear();
        if (value != null)
        {
            foreach (var p in _allProducts.Where(p => p.CategoryId == value.Id))
                Products.Add(p);
        }
        OnPropertyChanged(nameof(HasSelectedCategory));
        OnPropertyChanged(nameof(ShowCategoryHint));
    }
}
