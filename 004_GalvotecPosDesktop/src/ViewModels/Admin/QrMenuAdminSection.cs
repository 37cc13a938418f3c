/*
 * View model for the QR digital menu admin screen, covering publishing settings and status, the
 * logo, printing table QR cards, per-product menu details and nutrition CSV import and export.
 * LoadAsync reads settings, status, request settings, logo, products and tables in that order.
 * Apply copies settings into the bindable properties and remembers the saved address so a later
 * save can ask before changing a live address. Server calls go through Run, and its bool result
 * decides whether the screen updates afterwards. Products keeps a filtered view of the full row
 * list, and selecting a row fills the editor fields that SaveProductAsync sends back.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.QrMenu;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// <para><b>QR Dijital Menü.</b> Yayın ayarları + yayın + masa kartı PDF baskısı.
/// Ürün listesi ve özet API'den okunur (bkz. <see cref="LoadAsync"/>).</para>
/// </summary>
public sealed partial class QrMenuAdminSection : AdminSection
{
    /// <summary>
    /// UI-side helpers for this section: opening URLs and files, copying to the clipboard, building
    /// the card PDF, and reading and writing files.
    /// </summary>
    private readonly IQrMenuUiServices _ui;
    /// <summary>
    /// Themes[0] serves as the default both before loading and when the saved theme key is unknown.
    /// </summary>
    public IReadOnlyList<QrThemeOption> Themes { get; } = QrMenuThemes.All
        .Select(t => new QrThemeOption(t.Key, t.Value.Label, t.Value.Accent)).ToList();

    public IReadOnlyList<QrLayoutOption> Layouts { get; } =
    [
        new(QrCardLayout.A6, "A6 masa kartı (her sayfa bir kart)"),
        new(QrCardLayout.A4FourUp, "A4'e 4 kart (kesim çizgili)"),
    ];

    public IReadOnlyList<QrTagToggle> Allergens { get; }
    public IReadOnlyList<QrTagToggle> DietTags { get; }
    public ProductPhotoEditor Photo { get; }

    /// <summary>
    /// The same run delegate is passed to the photo editor, so its server calls report results the
    /// same way as this section's.
    /// </summary>
    public QrMenuAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run, IQrMenuUiServices ui)
        : base("QR Menü", glyph: "\uED14", ctx, run)
    {
        _ui = ui;
        Photo = new ProductPhotoEditor(ctx, run, null);
        // After a photo is saved, that product's row and the publish status are refreshed; the
        // task is started without being awaited.
        Photo.Saved += (id, dto) => _ = RefreshProductAsync(id);
        // Defaults are set so the pickers are never empty before settings arrive; Apply later
        // replaces the theme.
        SelectedTheme = Themes[0];
        SelectedLayout = Layouts[0];
        // One toggle per catalog entry, labelled with its Turkish text; OnSelectedProductChanged
        // switches them on to match the selected product.
        Allergens = QrMenuCatalog.Allergens.Select(a => new QrTagToggle(a.Key, a.Value.Tr)).ToList();
        DietTags = QrMenuCatalog.DietTags.Select(a => new QrTagToggle(a.Key, a.Value.Tr)).ToList();
    }

    /// <summary>QR Dijital Menü modülü lisansta yoksa menü kilitlidir.</summary>
    public override bool MenuLocked => License?.HasModule(LicensedModule.QrMenu) == false;

    [ObservableProperty] public partial QrMenuTab Tab { get; set; }

    // -- Yayın & ayarlar --

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(StateKind), nameof(LastPublishedText),
        nameof(MenuUrl), nameof(HasMenuUrl), nameof(ModuleEnabled), nameof(SummaryText))]
    public partial QrMenuStatusDto? Status { get; set; }

    /// <summary>
    /// Treated as enabled until a status has loaded.
    /// </summary>
    public bool ModuleEnabled => Status?.ModuleEnabled ?? true;

    /// <summary>Kayıtlı adres yayında mı: menü yayımlanmış ve bir adres kaydedilmiş.</summary>
    private bool SavedAddressLive => Status?.State == QrMenuPublishState.Published && !string.IsNullOrEmpty(_savedSlug);
    public string? MenuUrl => Status?.MenuUrl;
    public bool HasMenuUrl => !string.IsNullOrEmpty(MenuUrl);

    /// <summary>
    /// A missing status falls through to the loading text; the other arms only match when Status
    /// has a value, and the offline and error states get their own wording.
    /// </summary>
    public string StateText => Status?.State switch
    {
        QrMenuPublishState.Off => Status!.ModuleEnabled ? "Kapalı (yayın ayarlardan açılır)" : "QR Menü modülü lisansta açık değil",
        QrMenuPublishState.NotConfigured => Status!.CloudReady
            ? "Ayar gerekli: menü adresi ve işletme adı"
            : "Bulut bağlantısı hazır değil (lisans etkinleştirme / bulut adresi)",
        QrMenuPublishState.Published => "Yayında — menü güncel",
        QrMenuPublishState.Pending => Status!.PendingImages > 0
            ? $"Gönderiliyor ({Status.PendingImages} fotoğraf sırada)"
            : "Değişiklik gönderiliyor",
        QrMenuPublishState.Offline => "İnternet yok — bağlantı gelince otomatik gönderilecek",
        QrMenuPublishState.Error => "Gönderilemedi: " + (Status!.LastError ?? "bilinmeyen hata"),
        _ => "Yükleniyor…",
    };

    /// <summary>
    /// Style key for the status badge; off, not-configured, pending and offline states fall into
    /// Muted or Warning as listed.
    /// </summary>
    public string StateKind => Status?.State switch
    {
        QrMenuPublishState.Published => "Success",
        QrMenuPublishState.NotConfigured or QrMenuPublishState.Pending or QrMenuPublishState.Offline => "Warning",
        QrMenuPublishState.Error => "Danger",
        _ => "Muted",
    };

    /// <summary>
    /// The publish time is converted to local time and written in Turkish day.month.year form.
    /// </summary>
    public string LastPublishedText => Status?.LastPublishedAt is { } at
        ? "Son yayın: " + at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
        : "Henüz yayınlanmadı";

    /// <summary>
    /// Empty until a status has loaded.
    /// </summary>
    public string SummaryText => Status is { } s
        ? $"{s.ProductCount} ürün · {s.ProductsWithPhoto} fotoğraflı · {s.SoldOutCount} tükendi"
        : "";

    /// <summary>Ayarlarda açık mı.</summary>
    [ObservableProperty] public partial bool Enabled { get; set; }
    [ObservableProperty] public partial string Slug { get; set; } = "";
    /// <summary>null = henüz denenmedi.</summary>
    [ObservableProperty] public partial string? SlugCheckText { get; set; }
    /// <summary>
    /// Starts as true so no address error shows before any check has run.
    /// </summary>
    [ObservableProperty] public partial bool SlugOk { get; set; } = true;
    [ObservableProperty] public partial string DisplayName { get; set; } = "";
    [ObservableProperty] public partial string? Tagline { get; set; }
    [ObservableProperty] public partial string? TaglineEn { get; set; }

    [ObservableProperty] public partial QrThemeOption SelectedTheme { get; set; }
    [ObservableProperty] public partial string? PrimaryColor { get; set; }
    [ObservableProperty] public partial bool EnglishEnabled { get; set; }
    [ObservableProperty] public partial bool EnglishDefault { get; set; }
    [ObservableProperty] public partial string? Address { get; set; }
    [ObservableProperty] public partial string? City { get; set; }
    [ObservableProperty] public partial string? Phone { get; set; }
    [ObservableProperty] public partial bool ShowPrices { get; set; } = true;

    [ObservableProperty] public partial BitmapSource? Logo { get; set; }
    [ObservableProperty] public partial bool HasLogo { get; set; }

    /// <summary>Son kaydedilen adres ve açıklık — adres değişimi onayı için.</summary>
    private string? _savedSlug;
    private bool _savedEnabled;

    public const string SlugChangeTitle = "Menü adresi değişiyor";

    /// <summary>
    /// {0} is filled with the previously saved address and {1} with the new one in
    /// SaveSettingsAsync.
    /// </summary>
    public const string SlugChangeText =
        "Basılı QR kartlarınız yeni adrese yönlendirilecek; kartları yeniden basmanız gerekmez.\n\n" +
        "Eski adres: {0}\nYeni adres: {1}";
    public const string SlugChangeOk = "Adresi değiştir";

    // -- Masa QR'ları --

    [ObservableProperty] public partial QrLayoutOption SelectedLayout { get; set; }
    [ObservableProperty] public partial string? LastPdfPath { get; set; }

    // -- Menü çağrıları & sipariş --

    [ObservableProperty] public partial bool RequestWaiter { get; set; }
    [ObservableProperty] public partial bool RequestBill { get; set; }
    [ObservableProperty] public partial bool RequestOrdering { get; set; }
    /// <summary>
    /// Order approval starts as required until the server values are applied.
    /// </summary>
    [ObservableProperty] public partial bool OrderApprovalRequired { get; set; } = true;
    [ObservableProperty] public partial string? RequestFrom { get; set; }
    [ObservableProperty] public partial string? RequestTo { get; set; }
    [ObservableProperty] public partial string? RelayText { get; set; }
    [ObservableProperty] public partial string? RequestsMessage { get; set; }
    [ObservableProperty] public partial bool RequestsWarning { get; set; }

    public ObservableCollection<QrTableRow> Tables { get; } = [];

    // -- Ürünler --

    public ObservableCollection<QrProductRow> Products { get; } = [];

    /// <summary>Filtresiz tam liste; Products ekrandaki görünüm.</summary>
    private List<QrProductRow> _allProducts = [];
    /// <summary>
    /// Every change re-runs FilterProducts through OnProductSearchChanged.
    /// </summary>
    [ObservableProperty] public partial string? ProductSearch { get; set; }

    [ObservableProperty] public partial QrProductRow? SelectedProduct { get; set; }
    [ObservableProperty] public partial string? NameEn { get; set; }
    [ObservableProperty] public partial string? DescriptionEn { get; set; }
    [ObservableProperty] public partial string? Ingredients { get; set; }
    [ObservableProperty] public partial string? IngredientsEn { get; set; }
    [ObservableProperty] public partial string? Calories { get; set; }
    [ObservableProperty] public partial string? Protein { get; set; }
    [ObservableProperty] public partial string? Carbs { get; set; }
    [ObservableProperty] public partial string? Fat { get; set; }
    [ObservableProperty] public partial string? ServingGrams { get; set; }
    [ObservableProperty] public partial bool Hidden { get; set; }
    [ObservableProperty] public partial bool Featured { get; set; }
    [ObservableProperty] public partial bool ProductSoldOut { get; set; }

    /// <summary>
    /// Apply must run before LoadLogoAsync because the logo is fetched only when HasLogo, which
    /// Apply sets, is true. Only the table load has its own catch, so an ApiException from any
    /// earlier step ends the whole load.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        Apply(await Ctx.Api.GetQrMenuSettingsAsync(ct));
        Status = await Ctx.Api.GetQrMenuStatusAsync(ct);
        await LoadRequestSettingsAsync(ct);
        await LoadLogoAsync(ct);
        await LoadProductsAsync(ct);
        // Masa listesi alınamazsa ızgara boş kalır.
        try { await LoadTablesAsync(ct); }
        catch (ApiException) { Tables.Clear(); }
    }

    // -- Yükleme --

    internal void Apply(QrMenuSettingsDto settings)
    {
        // These saved copies feed SavedAddressLive and the address-change check in
        // SaveSettingsAsync, separate from the editable Slug.
        _savedSlug = settings.Slug;
        _savedEnabled = settings.Enabled;
        Enabled = settings.Enabled;
        Slug = settings.Slug;
        DisplayName = settings.DisplayName;
        Tagline = settings.Tagline;
        TaglineEn = settings.TaglineEn;
        // An unknown or removed theme key falls back to the first theme instead of leaving the
        // picker empty.
        SelectedTheme = Themes.FirstOrDefault(t => t.Key == settings.Theme) ?? Themes[0];
        PrimaryColor = settings.PrimaryColor;
        EnglishEnabled = settings.EnglishEnabled;
        // Any stored language other than "en" shows Turkish as the default.
        EnglishDefault = settings.DefaultLanguage == "en";
        Address = settings.Address;
        City = settings.City;
        Phone = settings.Phone;
        ShowPrices = settings.ShowPrices;
        HasLogo = settings.HasLogo;
        // A fresh load or save clears any earlier address-check result.
        SlugCheckText = null;
        SlugOk = true;
    }

    private async Task LoadLogoAsync(CancellationToken ct)
    {
        // No download is made when the settings report no logo; the preview is limited to a 160 px
        // edge.
        var bytes = HasLogo ? await Ctx.Api.GetQrMenuLogoAsync(ct) : null;
        Logo = ProductImageShrinker.Load(bytes, maxEdge: 160);
    }

    private async Task LoadTablesAsync(CancellationToken ct)
    {
        // Seçili masalar yeniden yüklemede korunur.
        var selected = Tables.Where(t => t.IsSelected).Select(t => t.Dto.TableId).ToHashSet();
        // The table list is fetched before the grid is cleared, so a failed fetch leaves the
        // current rows in place.
        var tables = await Ctx.Api.GetQrMenuTablesAsync(ct);
        Tables.Clear();
        foreach (var t in tables) Tables.Add(new QrTableRow(t) { IsSelected = selected.Contains(t.TableId) });
    }

    private async Task LoadProductsAsync(CancellationToken ct)
    {
        var products = await Ctx.Api.GetQrMenuProductsAsync(ct);
        // New row objects are built for every load, and the current search is reapplied to them.
        _allProducts = products.Select(p => new QrProductRow(p)).ToList();
        FilterProducts();
    }

    private void FilterProducts()
    {
        // A blank search shows every product; otherwise the name or the category must contain the
        // text.
        var q = ProductSearch?.Trim();
        var tr = CultureInfo.GetCultureInfo("tr-TR");

        Products.Clear();
        // Matching uses Turkish case rules, so "içecek" finds a category written "İÇECEKLER".
        foreach (var p in _allProducts.Where(p => string.IsNullOrEmpty(q)
                     || tr.CompareInfo.IndexOf(p.Dto.Name, q, CompareOptions.IgnoreCase) >= 0
                     || p.Dto.CategoryName is { } cat && tr.CompareInfo.IndexOf(cat, q, CompareOptions.IgnoreCase) >= 0))
            Products.Add(p);
    }

    partial void OnProductSearchChanged(string? value) => FilterProducts();

    // -- Ayarlar: denetle / kaydet --

    [RelayCommand]
    private async Task RefreshStatusAsync()
        => await Run(async ct => { Status = await Ctx.Api.GetQrMenuStatusAsync(ct); });

    [RelayCommand]
    private async Task PublishNowAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        // The message is set only when the call succeeds; if the result is not Published, the
        // state text explains why.
        if (await Run(async ct => Status = await Ctx.Api.PublishQrMenuAsync(ct)))
            Message = Status?.State == QrMenuPublishState.Published ? "Menü yayınlandı." : StateText;
    }

    [RelayCommand]
    private void OpenMenu() { if (MenuUrl is { } url) _ui.OpenUrl(url); }

    [RelayCommand]
    private void CopyMenuUrl()
    {
        if (MenuUrl is not { } url) return;
        // The helper reports whether the copy worked, and the message follows that result.
        Message = _ui.CopyText(url) ? "Menü adresi kopyalandı." : "Kopyalanamadı.";
    }

    [RelayCommand]
    private void SuggestSlug()
    {
        // The slug is replaced only when the normalized display name is a valid address; otherwise
        // the field is left alone.
        var slug = QrMenuSlug.Normalize(DisplayName);
        if (QrMenuSlug.IsValid(slug)) Slug = slug;
    }

    [RelayCommand]
    private async Task CheckSlugAsync()
    {
        QrMenuSlugCheckDto? result = null;
        if (!await Run(async ct => result = await Ctx.Api.CheckQrMenuSlugAsync(Slug, ct))) return;
        if (result is null) return;

        // The server's normalized address replaces what was typed.
        Slug = result.Slug; // sunucu boşluk/büyük harfi toparlar
        // An unknown availability (null) is not treated as taken. For example, Valid=true and
        // Available=null gives SlugOk=true, and the text is the server message.
        SlugOk = result.Valid && result.Available != false;
        SlugCheckText = result.Valid && result.Available != false
            ? (result.Available == true ? "Adres uygun." : result.Message)
            : (result.Message ?? "Bu adres kullanılamaz.") + (result.Suggestion is { } s ? " Öneri: " + s : "");
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        // The address is checked in trimmed lower-case form, so " Kafe-1 " is validated and sent
        // as "kafe-1".
        var slug = (Slug ?? "").Trim().ToLowerInvariant();
        if (!QrMenuSlug.IsValid(slug))
        {
            SlugOk = false;
            SlugCheckText = "Adres 3–48 karakter; küçük harf, rakam ve tire (Türkçe harf yok).";
            return;
        }
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            Message = "İşletme adı boş olamaz.";
            return;
        }
        // Yayındaki adres değişiyorsa önce onay alınır.
        if (SavedAddressLive && !string.Equals(_savedSlug, slug, StringComparison.Ordinal)
            && !await Ctx.Dialogs.ConfirmAsync(SlugChangeTitle,
                string.Format(SlugChangeText, _savedSlug, slug), SlugChangeOk, Strings.Common_Cancel)) return;

        // Blank optional fields are sent as null through Clean. English becomes the default
        // language only when English is also enabled, and the colour is sent in upper case.
        var request = new QrMenuSettingsRequest
        {
            Enabled = Enabled,
            Slug = slug,
            DisplayName = DisplayName.Trim(),
            Tagline = Clean(Tagline),
            TaglineEn = Clean(TaglineEn),
            Theme = SelectedTheme.Key,
            PrimaryColor = Clean(PrimaryColor)?.ToUpperInvariant(),
            EnglishEnabled = EnglishEnabled,
            DefaultLanguage = EnglishEnabled && EnglishDefault ? "en" : "tr",
            Address = Clean(Address),
            City = Clean(City),
            Phone = Clean(Phone),
            ShowPrices = ShowPrices,
        };
        QrMenuSettingsDto? saved = null;
        // Kaydettikten sonra yansıyan durumu da gösteririz.
        if (!await Run(async ct =>
            {
                // Saving, refreshing the status and reloading the tables run inside one Run call,
                // so a failure at any of these steps skips the Apply below.
                saved = await Ctx.Api.SaveQrMenuSettingsAsync(request, ct);
                Status = await Ctx.Api.GetQrMenuStatusAsync(ct);
                // The tables are reloaded after saving because their card URLs are read from the
                // server and can change with the address.
                await LoadTablesAsync(ct); // adres değiştiyse kart tablosu yeniden ele alınsın
            }) || saved is null) return;
        // Apply also updates the saved address, so the next save compares against this one.
        Apply(saved);
        Saved();
    }

    [RelayCommand]
    private async Task PickLogoAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        var path = await Ctx.Dialogs.PickImageFileAsync();
        if (path is null) return;
        byte[] raw;
        // Only read and permission errors produce the message; other exceptions are not caught
        // here.
        try { raw = await File.ReadAllBytesAsync(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Message = "Dosya okunamadı."; return; }

        // Logo ürün fotoğraflarıyla aynı işlemden geçer; önizleme 160 px.
        var photos = await Task.Run(() => ProductPhotoProcessor.Process(raw, PhotoCrop.Square));
        // A null result means the file could not be decoded as an image.
        if (photos is null) { Message = "Logo okunamadı (JPEG / PNG / WEBP)."; return; }

        QrMenuSettingsDto? saved = null;
        if (!await Run(async ct =>
        {
            // The large square version is always sent as JPEG, encoded as base64.
            saved = await Ctx.Api.UploadQrMenuLogoAsync(new QrMenuImageUploadRequest
                { ContentType = "image/jpeg", Base64 = Convert.ToBase64String(photos.Large) }, ct);
        }) || saved is null) return;
        HasLogo = saved.HasLogo;
        // The preview is built from the local processed bytes, with no second download.
        Logo = ProductImageShrinker.Load(photos.Large, maxEdge: 160);
        Message = "Logo kaydedildi.";
    }

    [RelayCommand]
    private async Task RemoveLogoAsync()
    {
        // Removal does nothing, and shows no message, when there is no logo or the section is
        // read-only.
        if (!HasLogo || !CanWrite) return;
        if (!await Run(ct => Ctx.Api.DeleteQrMenuLogoAsync(ct))) return;
        HasLogo = false;
        Logo = null;
        Message = "Logo kaldırıldı.";
    }

    // -- Masa QR baskısı --

    [RelayCommand]
    private void SelectAllTables()
    {
        // If any table is unselected, all become selected; if all are already selected, all are
        // cleared.
        var all = !Tables.All(t => t.IsSelected);
        foreach (var t in Tables) t.IsSelected = all;
    }

    [RelayCommand]
    private Task PrintSelectedAsync() => PrintAsync(Tables.Where(t => t.IsSelected).ToList());

    [RelayCommand]
    private Task PrintAllAsync() => PrintAsync([.. Tables]);

    /// <summary>
    /// A null row, such as one from a command with no parameter, prints nothing.
    /// </summary>
    [RelayCommand]
    private Task PrintOneAsync(QrTableRow? row) => row is null ? Task.CompletedTask : PrintAsync([row]);

    /// <summary>
    /// PDF üretip kaydeder, açar ve yolu döner; iptalde null.
    /// </summary>
    internal async Task<string?> PrintAsync(IReadOnlyList<QrTableRow> rows)
    {
        if (rows.Count == 0) { Message = "Önce masa seçin."; return null; }
        // This checks the address currently in the field, which the card URLs do not come from;
        // those come from the loaded table data.
        if (!QrMenuSlug.IsValid(Slug)) { Message = "Önce QR menü adresini kaydedin."; return null; }

        // One table gives "qr-" plus its normalized title, and several tables give a name built
        // from the address.
        var name = rows.Count == 1 ? "qr-" + Safe(rows[0].Title) + ".pdf" : "qr-masa-kartlari-" + Slug + ".pdf";
        var path = await Ctx.Dialogs.PickSaveFileAsync(name, "PDF (*.pdf)|*.pdf");
        if (path is null) return null;

        byte[]? logo = null;
        // If the logo download fails, Run returns false, logo stays null, and the cards are
        // printed without a logo.
        if (HasLogo)
            await Run(async ct => logo = await Ctx.Api.GetQrMenuLogoAsync(ct));

        // A seven-character colour such as "#1A2B3C" is used as it is; otherwise the theme's
        // accent is used, with a fixed fallback when the theme key is not found.
        var color = PrimaryColor is { Length: 7 } hex
            ? hex
            : QrMenuThemes.All.TryGetValue(SelectedTheme.Key, out var theme) ? theme.Accent : "#0F2E5C";
        // A blank business name prints as "Menü".
        var brand = new QrCardBranding(string.IsNullOrWhiteSpace(DisplayName) ? "Menü" : DisplayName.Trim(), logo, color);
        var items = rows.Select(r => new QrCardItem(r.Dto.TableName, r.Dto.AreaName, r.Dto.Url)).ToList();
        var layout = SelectedLayout.Layout;

        // PDF üretimi UI iş parçacığında yapılmaz.
        if (!await Run(async ct =>
        {
            // The PDF is built on a worker thread and then written to the chosen path; both steps
            // receive Run's cancellation token.
            var bytes = await Task.Run(() => _ui.CreateCardsPdf(items, brand, layout), ct);
            await _ui.WriteFileAsync(path, bytes, ct);
        })) return null;
        // The path is stored, the file name is reported and the PDF is opened only after it has
        // been written.
        LastPdfPath = path;
        Message = $"{rows.Count} masa kartı kaydedildi: {Path.GetFileName(path)}";
        _ui.OpenUrl(path);
        return path;
    }

    /// <summary>
    /// Makes a table title fit for a file name; a title that normalizes to empty becomes "masa".
    /// </summary>
    private static string Safe(string text)
    {
        var s = QrMenuSlug.Normalize(text);
        return s.Length == 0 ? "masa" : s;
    }

    // -- Ürünler: tükendi + açıklama --

    [RelayCommand]
    private async Task ToggleSoldOutAsync(QrProductRow? row)
    {
        if (row is null) return;
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        // Requests the opposite of the row's current sold-out value; the message below reads the
        // value after the update.
        if (!await SetSoldOutAsync(row, !row.SoldOut)) return;
        Message = row.SoldOut ? row.Dto.Name + ": tükendi." : row.Dto.Name + ": yeniden satışta.";
    }

    /// <summary>Önce ürün uygunluğu ucu denenir; sunucu güncelleme isterse ya da yetki yoksa
    /// QR menü tükendi ucuna düşülür.</summary>
    private async Task<bool> SetSoldOutAsync(QrProductRow row, bool soldOut)
    {
        QrMenuProductDto? updated = null;
        // Run returns false on failure, and a null result also stops here, so the row is left
        // unchanged in both cases.
        if (!await Run(async ct =>
        {
            try
            {
                var availability = await Ctx.Api.SetProductAvailabilityAsync(row.Id, soldOut, ct);
                // The availability call returns only the sold-out flag, so the row's current data
                // is copied with that one field changed.
                updated = row.Dto with { SoldOut = availability.SoldOut };
            }
            catch (ApiException ex) when (ex.IsServerUpdateRequired || ex.Code == "permission_denied")
            {
                // The QR menu endpoint is used only when the server needs an update or permission
                // is denied; any other ApiException goes to Run.
                updated = await Ctx.Api.SetQrMenuSoldOutAsync(row.Id, soldOut, ct);
            }
        }) || updated is null) return false;

        row.Dto = updated;
        // The editor checkbox is updated only when this row is the one being edited.
        if (ReferenceEquals(SelectedProduct, row)) ProductSoldOut = updated.SoldOut; // ekrandaki onay kutusu da izlesin
        return true;
    }

    [RelayCommand]
    private async Task SaveProductAsync()
    {
        if (SelectedProduct is not { } row) return;
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }

        // Kalori tam sayı, gram alanları ondalık olarak girişte denetlenir.
        int? calories = null;
        if (!string.IsNullOrWhiteSpace(Calories))
        {
            // For example, "250" is accepted, while "-1", "6000" and "12.5" are rejected because
            // the value must be a whole number from 0 to 5000.
            if (!int.TryParse(Calories.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) || c is < 0 or > 5000)
            {
                Message = "Kalori 0–5000 arasında tam sayı olmalı.";
                return;
            }
            calories = c;
        }
        // The checks stop at the first bad field, whose message TryGrams has already set. Serving
        // weight must be at least 1 g; the other fields may be 0.
        if (!TryGrams(Protein, "Protein", 0, 1000, out var protein) || !TryGrams(Carbs, "Karbonhidrat", 0, 1000, out var carbs)
            || !TryGrams(Fat, "Yağ", 0, 1000, out var fat) || !TryGrams(ServingGrams, "Gramaj", 1, 5000, out var serving)) return;

        var request = new QrMenuProductRequest
        {
            NameEn = Clean(NameEn),
            DescriptionEn = Clean(DescriptionEn),
            Ingredients = Clean(Ingredients),
            IngredientsEn = Clean(IngredientsEn),
            Allergens = Allergens.Where(a => a.IsOn).Select(a => a.Code).ToList(),
            DietTags = DietTags.Where(t => t.IsOn).Select(t => t.Code).ToList(),
            Calories = calories,
            Protein = protein,
            Carbs = carbs,
            Fat = fat,
            ServingGrams = serving,
            SoldOut = row.SoldOut,
            Hidden = Hidden,
            Featured = Featured,
        };
        // The save sends the row's current sold-out value, so a change made in the editor checkbox
        // is applied afterwards through SetSoldOutAsync.
        var wantSoldOut = ProductSoldOut;
        QrMenuProductDto? updated = null;
        if (!await Run(async ct => updated = await Ctx.Api.SaveQrMenuProductAsync(row.Id, request, ct)) || updated is null) return;
        row.Dto = updated;
        // The sold-out call runs only when the wanted value differs from the saved row, and a
        // failed call skips Saved().
        if (wantSoldOut != row.SoldOut && !await SetSoldOutAsync(row, wantSoldOut)) return;
        Saved();
    }

    /// <summary>Fotoğraf kaydından sonra ürünü ve yayın durumunu tazeler.</summary>
    private async Task RefreshProductAsync(Guid id)
    {
        // The full product list is fetched, but only the row with the matching id is updated.
        await Run(async ct =>
        {
            var fresh = (await Ctx.Api.GetQrMenuProductsAsync(ct)).FirstOrDefault(p => p.ProductId == id);
            var row = _allProducts.FirstOrDefault(r => r.Id == id);
            // If the product is not in the fetched list or has no local row, only the status is
            // refreshed.
            if (fresh is not null && row is not null) row.Dto = fresh;
            Status = await Ctx.Api.GetQrMenuStatusAsync(ct);
        });
    }

    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Decimal values are shown in Turkish form with at most one decimal place, e.g. 12.5 becomes
    /// "12,5" and 12.0 becomes "12".
    /// </summary>
    private static string? Grams(decimal? v) => v?.ToString("0.#", Money.Turkish);

    /// <summary>Boş alan null (gösterilmez) demektir; dolu alan aralık içinde olmalı.</summary>
    private bool TryGrams(string? text, string label, double min, double max, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // The text must parse as a number, and the nutrition helper must accept it within min–max;
        // a null result counts as out of range.
        if (Money.TryParse(text, out var g) && QrMenuNutrition.Grams(g, min, max) is { } ok) { value = ok; return true; }
        // The limits are written in Turkish form, e.g. "Protein 0–1000 g arasında olmalı".
        Message = $"{label} {min.ToString(Money.Turkish)}–{max.ToString(Money.Turkish)} g arasında olmalı (ör. 12,5).";
        return false;
    }

    // -- Besin değerleri dışa/içe aktarma (toplu düzenleme) --

    /// <summary>Tüm ürünleri alerjen/diyet bayraklarıyla ve besin değerleriyle CSV'ye döker.</summary>
    [RelayCommand]
    private async Task ExportNutritionAsync()
    {
        var path = await Ctx.Dialogs.PickSaveFileAsync("besin-degerleri.csv", "CSV (*.csv)|*.csv");
        if (path is null) return;
        // The export covers the full product list, whatever the search filter shows.
        var bytes = QrNutritionCsv.Export(_allProducts.Select(p => p.Dto));
        if (!await Run(ct => _ui.WriteFileAsync(path, bytes, ct))) return;
        Message = $"{_allProducts.Count} ürünün besin değerleri kaydedildi: {Path.GetFileName(path)}";
    }

    /// <summary>Dosyadaki alerjenleri ve besin değerlerini ürünlere uygular; hatalı satırlar atlanır
    /// (bkz. <see cref="QrNutritionCsv"/>).</summary>
    [RelayCommand]
    private async Task ImportNutritionAsync()
    {
        if (!CanWrite) { Message = Strings.Lic_ReadOnly; return; }
        if (await Ctx.Dialogs.PickOpenFileAsync("CSV (*.csv)|*.csv") is not { } path) return;
        byte[]? bytes = null;
        // The file is read through Run, so a read error is reported there and the import stops.
        if (!await Run(async ct => bytes = await _ui.ReadFileAsync(path, ct)) || bytes is null) return;

        // File rows are matched against the full product list, not the filtered view.
        var parsed = QrNutritionCsv.Parse(bytes, _allProducts.Select(p => p.Dto).ToList());
        var rows = parsed.Where(r => r.Error is null).ToList();
        var skipped = parsed.Where(r => r.Error is not null).ToList();
        // At most the first five skipped rows are listed, each with its line number, name and
        // error.
        var skippedText = string.Join("\n", skipped.Take(5)
            .Select(r => $"Satır {r.Line} ({r.Name}): {r.Error}"));
        if (rows.Count == 0)
        {
            Message = parsed.Count == 0 ? "Dosyada satır yok." : "İçe alınacak geçerli satır yok.\n" + skippedText;
            return;
        }

        var prompt = $"{rows.Count} ürünün besin değerleri ve alerjenleri güncellenecek."
            + (skipped.Count > 0 ? $"\n{skipped.Count} satır atlanacak:\n{skippedText}" : "");
        if (!await Ctx.Dialogs.ConfirmAsync("Besin değerlerini içe al", prompt, "İçe al", Strings.Common_Cancel))
            return;

        var applied = 0;
        foreach (var r in rows)
        {
            // Rows without a product id, or whose product is no longer loaded, are skipped and not
            // counted in applied.
            var row = _allProducts.FirstOrDefault(p => r.ProductId is { } id && p.Id == id);
            if (row is null) continue;
            var d = row.Dto;
            // Text fields, diet tags and flags come from the product's current data; only
            // allergens and nutrition values come from the file.
            var request = new QrMenuProductRequest
            {
                NameEn = d.NameEn,
                DescriptionEn = d.DescriptionEn,
                Ingredients = d.Ingredients,
                IngredientsEn = d.IngredientsEn,
                Allergens = r.Allergens.ToList(),
                DietTags = d.DietTags.ToList(),
                Calories = r.Calories,
                Protein = r.Protein,
                Carbs = r.Carbs,
                Fat = r.Fat,
                ServingGrams = r.ServingGrams,
                SoldOut = d.SoldOut,
                Hidden = d.Hidden,
                Featured = d.Featured,
            };
            QrMenuProductDto? updated = null;
            // The loop stops at the first failed save; rows saved before it stay saved, and
            // applied reports how many there were.
            if (!await Run(async ct => updated = await Ctx.Api.SaveQrMenuProductAsync(row.Id, request, ct)) || updated is null) break;
            row.Dto = updated;
            applied++;
        }
        // Editör seçili ürünü gösteriyorsa yeni değerlerle yeniden doldur.
        if (SelectedProduct is { } sel) OnSelectedProductChanged(sel);
        Message = $"{applied} ürünün besin değerleri içe alındı." + (skipped.Count > 0 ? $" {skipped.Count} satır atlandı." : "");
    }

    /// <summary>
    /// Copies the selected row's data into the editor fields, tag toggles and photo editor.
    /// </summary>
    partial void OnSelectedProductChanged(QrProductRow? value)
    {
        // Clearing the selection leaves the editor fields holding the last product's values.
        if (value is null) return;
        var p = value.Dto;
        NameEn = p.NameEn;
        DescriptionEn = p.DescriptionEn;
        Ingredients = p.Ingredients;
        IngredientsEn = p.IngredientsEn;
        // Calories use the invariant culture, matching how SaveProductAsync parses them.
        Calories = p.Calories?.ToString(CultureInfo.InvariantCulture);
        Protein = Grams(p.Protein);
        Carbs = Grams(p.Carbs);
        Fat = Grams(p.Fat);
        ServingGrams = Grams(p.ServingGrams);
        Hidden = p.Hidden;
        Featured = p.Featured;
        ProductSoldOut = p.SoldOut;
        // Etiketler ve fotoğraf düzenleyici de seçili ürüne geçer.
        foreach (var tag in Allergens) tag.IsOn = p.Allergens.Contains(tag.Code);
        foreach (var tag in DietTags) tag.IsOn = p.DietTags.Contains(tag.Code);
        Photo.LoadAsync(p.ProductId, p.Name, p.ImageState);
    }
}
