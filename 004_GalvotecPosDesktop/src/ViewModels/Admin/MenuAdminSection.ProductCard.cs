/*
 * Drives the product card of the menu admin screen: it opens a blank or existing product into an
 * edit model, moves between listed products, and toggles sold-out state. It also adds options from
 * templates and applies library images in bulk. Each opening path builds the edit model, attaches
 * a printer-route picker from the shared printing settings, and marks the model clean, so only
 * later user edits count as dirty. Station helpers fall back from the product's own stations to
 * the category's, then to the routing default. Sold-out and option writes go through Run and stop
 * when Run reports failure or returns no result.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels.Inventory;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

public sealed partial class MenuAdminSection : AdminSection
{
    /// <summary>
    /// Used only when building the recipe section; while it is null, EnsureRecipe returns null and
    /// the Recipe tab opens nothing.
    /// </summary>
    public IMenuService MenuData { get; init; }

    /// <summary>
    /// Takes the selected category or, when all categories are shown, the first choice; with
    /// neither, an error is set and no card opens.
    /// </summary>
    [RelayCommand]
    private void NewProduct()
    {
        Error = null;
        var category = SelectedCategory?.Dto ?? (ShowAllCategories ? CategoryChoices.FirstOrDefault() : null);
        if (category is null) { Error = "Önce bir kategori ekleyin (ör. İçecekler)."; return; }

        // SortOrder places the product after the category's last one: with existing orders 0, 3
        // and 5 it gets 6, and in an empty category DefaultIfEmpty(-1) gives 0.
        Editing = new ProductEditModel
        {
            Category = category,
            TaxRate = DefaultTaxRate,
            SortOrder = _allProducts.Where(p => p.CategoryId == category.Id).Select(p => p.SortOrder).DefaultIfEmpty(-1).Max() + 1,
            KitchenStation = category.KitchenStation,
            Price = string.Empty,
        };
        Editing.LoadEditors(ModifierGroups);
        // A null DTO gives the picker only the category's stations, with no product-specific
        // overrides.
        AttachPicker(Editing, null);
        // Önceden doldurulan alanlar kirli sayılmasın.
        Editing.MarkClean();
        Editing.FocusName = true;
        // Photo and stock panels are reset so they stop showing the previously opened product.
        Photo.Reset();
        Stock.Reset();
    }

    /// <summary>
    /// Opens the card of an existing product: the form is filled from its DTO (portion rows with
    /// their channel prices), then the options, printer picker, image, photo and stock panel load.
    /// </summary>
    [RelayCommand]
    private void EditProduct(MenuProductRow? row)
    {
        if (row is null) return;
        Error = null;
        var p = row.Dto;
        // Price is formatted with "0.##" in Turkish culture, so 12.50 shows as "12,5" and 12 as
        // "12". Category becomes null if its id is no longer loaded, and the tax rate falls back
        // to the default.
        var e = new ProductEditModel
        {
            Id = p.Id,
            Name = p.Name,
            Price = p.Price.ToString("0.##", Money.Turkish),
            Category = _allCategories.FirstOrDefault(c => c.Id == p.CategoryId),
            TaxRate = TaxRates.FirstOrDefault(t => t.Id == p.TaxRateId) ?? DefaultTaxRate,
            Barcode = p.Barcode,
            ShortCode = p.ShortCode,
            IsOpenPrice = p.IsOpenPrice,
            IsWeighed = p.SaleUnit == ProductSaleUnit.Kilogram,
            ScalePlu = p.ScalePlu,
            IsActive = p.IsActive,
            ImageUrl = p.ImageUrl,
            SoldOut = p.SoldOutAt is not null,
            Description = p.Description,
            KitchenStation = p.KitchenStation,
            SortOrder = p.SortOrder,
            DeliveryPrice = ChannelText(p, OrderType.Delivery),
            TakeAwayPrice = ChannelText(p, OrderType.TakeAway),
            Portions = p.Portions.Select(x => new PortionRequest { Id = x.Id, Name = x.Name, Price = x.Price, SortOrder = x.SortOrder }).ToList(),
            ModifierGroupIds = p.ModifierGroupIds.ToList(),
        };
        e.LoadEditors(ModifierGroups);
        // Per-portion channel prices can only be set after LoadEditors has built PortionRows; each
        // row looks up its own prices by portion id.
        foreach (var portion in e.PortionRows)
        {
            portion.DeliveryPrice = ChannelText(p, OrderType.Delivery, portion.Id);
            portion.TakeAwayPrice = ChannelText(p, OrderType.TakeAway, portion.Id);
        }
        AttachPicker(e, p);
        // MarkClean runs before the card is published, so everything filled in from the DTO counts
        // as unchanged.
        e.MarkClean();
        Editing = e;
        // These three loads are not awaited; the card shows at once and the image, photo and stock
        // fill in as each finishes.
        _ = LoadImageAsync(e);
        _ = Photo.LoadAsync(p.Id, p.Name, QrProductState(p.Id));
        _ = Stock.LoadAsync(p.Id);
    }

    /// <summary>Tükendi işaretini sunucuda değiştirir ve satırı yeni durumla yeniler.</summary>
    private async Task SetSoldOutAsync(MenuProductRow row, bool soldOut)
    {
        // On a failed guard, a failed call or a null result, nothing local changes. Otherwise the
        // row's DTO is copied with the server's sold-out fields, stored via Replace, and the open
        // card is synced only if it shows this product.
        if (!Guard()) return;
        ProductAvailabilityDto? result = null;
        if (!await Run(async ct => result = await Ctx.Api.SetProductAvailabilityAsync(row.Id, soldOut, ct)) || result is null) return;
        var updated = row.Dto with { SoldOutAt = result.SoldOutAt, SoldOutBy = result.SoldOutBy, SoldOutSource = result.SoldOutSource };
        Replace(updated);
        row.Apply(updated);
        if (Editing is { } e && e.Id == row.Id) e.SoldOut = result.SoldOut;
    }

    /// <summary>
    /// The first portion gets the default name "1 Porsiyon" and later ones start unnamed; each
    /// starts from the card's current Price value.
    /// </summary>
    [RelayCommand]
    private void AddPortion() => Editing?.PortionRows.Add(
        new PortionEditRow(null, Editing.PortionRows.Count == 0 ? "1 Porsiyon" : "", Editing.Price));

    [RelayCommand]
    private void RemovePortion(PortionEditRow row)
    {
        if (row is null) return;
        Editing?.PortionRows.Remove(row);
    }

    /// <summary>
    /// Closes the card without asking about unsaved changes, unlike moving between products.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        Editing = null;
        Error = null;
    }

    /// <summary>
    /// Reuses an active group with the same name, compared case-insensitively, instead of creating
    /// a duplicate. A new group's sort order is one past the highest, or 0 when none exist. The
    /// product's link is only a checked toggle until the card is saved.
    /// </summary>
    [RelayCommand]
    private async Task AddOptionFromTemplateAsync(ModifierTemplate? template)
    {
        if (Editing is not { } e || template is null || !Guard()) return;

        // Seçenek zaten varsa yeniden oluşturma — yönetici yinelenenden arındırmak zorunda kalmasın.
        var existing = ModifierGroups.FirstOrDefault(
            g => g.IsActive && string.Equals(g.Name, template.Name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is null)
        {
            ModifierGroupDto? created = null;
            var sort = ModifierGroups.Count == 0 ? 0 : ModifierGroups.Max(g => g.SortOrder) + 1;
            if (!await Run(async ct => created = await Ctx.Api.SaveModifierGroupAsync(null, template.ToRequest(sort), ct))
                || created is null) return;
            ModifierGroups.Add(created);
            existing = created;
        }

        var toggle = e.GroupToggles.FirstOrDefault(g => g.Group.Id == existing.Id);
        if (toggle is null) e.GroupToggles.Add(toggle = new GroupToggle(existing, true));
        toggle.IsChecked = true;
        e.ShowOptionTemplates = false;
        Message = $"\"{existing.Name}\" seçeneği oluşturuldu ve bu ürüne bağlandı. Kaydetmeyi unutmayın.";
    }

    // ------------------------------------------------------------- ürün kartı — gez & görev şeridi

    private int EditingIndex =>
        Editing?.Id is { } id ? IndexOfProduct(id) : -1;

    /// <summary>
    /// Linear scan of the visible Products list; -1 means the product isn't listed (for example, a
    /// new card), which disables both navigation buttons.
    /// </summary>
    private int IndexOfProduct(Guid id)
    {
        for (var i = 0; i < Products.Count; i++) if (Products[i].Id == id) return i;
        return -1;
    }

    public bool CanGoPrevious => EditingIndex > 0;
    public bool CanGoNext => EditingIndex >= 0 && EditingIndex < Products.Count - 1;

    /// <summary>
    /// Delete is offered only for products already stored, never for a new card.
    /// </summary>
    public bool CanCardDelete => Editing is { IsNew: false };

    /// <summary>
    /// When printing settings are loaded, the picker's summary wins; otherwise the product's
    /// station, then the category's; with neither, the slip falls to the cash-desk printer.
    /// </summary>
    public string RouteText => Editing is not { } e ? string.Empty
        : e.PrinterPicker is { } picker ? picker.Summary
        : (string.IsNullOrWhiteSpace(e.KitchenStation) ? e.Category?.KitchenStation : e.KitchenStation) is var station
          && !string.IsNullOrWhiteSpace(station) ? $"Sipariş fişi: {station}"
        : "Sipariş fişi: kasa yazıcısına düşer";

    [RelayCommand]
    private Task PreviousProductAsync() => GoRelativeAsync(-1);

    [RelayCommand]
    private Task NextProductAsync() => GoRelativeAsync(1);

    /// <summary>
    /// Steps past either end are ignored, so Previous on the first product does nothing; unsaved
    /// changes need confirmation before the next card replaces them.
    /// </summary>
    private async Task GoRelativeAsync(int delta)
    {
        if (Editing is not { } e) return;
        var index = EditingIndex;
        if (index < 0 || index + delta < 0 || index + delta >= Products.Count) return;

        var target = Products[index + delta];
        if (e.IsDirty
            && !await Ctx.Dialogs.ConfirmAsync("Değişiklikler kaydedilmedi",
                "Bu üründeki değişiklikler kaybolacak. Başka ürüne geçilsin mi?", "Kaydetmeden geç", "Vazgeç"))
            return;

        EditProduct(target);
    }

    /// <summary>Kaydet başarısız olursa kart açık kalır — kullanıcı bıraktığını kaybetmez.</summary>
    [RelayCommand]
    private async Task SaveAndNextAsync()
    {
        // The following product is taken before saving and looked up again by id afterwards; on
        // the last product, or if that row is gone, only the save happens.
        var nextId = EditingIndex is var i && i >= 0 && i < Products.Count - 1 ? Products[i + 1].Id : (Guid?)null;

        if (!await SaveAsync()) return;

        if (nextId is { } id && Products.FirstOrDefault(r => r.Id == id) is { } target)
            EditProduct(target);
    }

    [RelayCommand]
    private async Task MoveEditingAsync(string? direction)
    {
        // A direction of "up" moves one place earlier; any other value, including null, moves one
        // place later.
        if (Editing?.Id is not { } id || Products.FirstOrDefault(r => r.Id == id) is not { } row) return;
        await MoveProductByAsync(row, direction == "up" ? -1 : 1);
        OnEditingChanged(Editing);
    }

    [RelayCommand]
    private async Task ToggleSoldOutAsync()
    {
        // The new state is the opposite of the row's stored server state, not of the card's
        // checkbox.
        if (Editing?.Id is not { } id || Products.FirstOrDefault(r => r.Id == id) is not { } row) return;
        await SetSoldOutAsync(row, row.Dto.SoldOutAt is null);
        OnEditingChanged(Editing);
    }

    [RelayCommand]
    private Task SaveProductAsync() => SaveAsync();

    /// <summary>
    /// Returns empty when the library is unavailable. Names are compared after TextFold.Normalize,
    /// and empty results are ignored. Only active products without an image qualify; each takes the
    /// first Suggest result, and products with none are skipped.
    /// </summary>
    internal IReadOnlyList<(ProductDto Product, LibraryImage Image)> FindLibraryMatches(IEnumerable<string> productNames)
    {
        var library = Photo.LibrarySource;
        if (!library.IsAvailable) return [];

        var wanted = new HashSet<string>(
            productNames.Select(TextFold.Normalize).Where(n => n.Length > 0));
        var matches = new List<(ProductDto, LibraryImage)>();

        foreach (var product in _allProducts.Where(p => p.IsActive && p.ImageUrl is null && wanted.Contains(TextFold.Normalize(p.Name))))
        {
            var hit = library.Suggest(product.Name, 80, 1).FirstOrDefault();
            if (hit is not null) matches.Add((product, hit.Image));
        }

        return matches;
    }

    internal async Task OfferLibraryImagesAsync(IEnumerable<string> productNames)
    {
        var matches = FindLibraryMatches(productNames);
        // No dialog appears when nothing matched or writing isn't allowed; the prompt names at
        // most three products as a sample.
        if (matches.Count == 0 || !CanWrite) return;

        var sample = string.Join(", ", matches.Take(3).Select(m => m.Product.Name));
        if (!await Ctx.Dialogs.ConfirmAsync(
            "Hazır görseller",
            $"{matches.Count} ürün için hazır görsel bulundu (ör. {sample}). " +
            "Hepsine uygulansın mı? Sonradan ürün kartından değiştirebilirsiniz.",
            "Uygula", "Şimdi değil"))
            return;

        await ApplyLibraryImagesAsync(matches);
    }

    /// <summary>
    /// Sonuç çift: işlenen ve eklenemeyen sayısı.
    /// </summary>
    internal async Task<(int Done, int Failed)> ApplyLibraryImagesAsync(
        IReadOnlyList<(ProductDto Product, LibraryImage Image)> matches)
    {
        // For each match, the large library image is read and cropped to 4:3 off the UI thread.
        // The small image is uploaded as the product image, then the large one as a JPEG for the
        // QR menu. A missing read, failed processing or failed product upload counts as failed. A
        // failed QR upload is ignored and the product still counts as done. Cancellation is not
        // caught here.
        var library = Photo.LibrarySource;
        var baseMessage = Message ?? string.Empty;
        var done = 0;
        var failed = 0;
        await Run(async ct =>
        {
            var i = 0;
            foreach (var (product, image) in matches)
            {
                Message = $"Görseller uygulanıyor: {++i}/{matches.Count}…";
                var bytes = library.ReadLarge(image);
                var set = bytes is null ? null : await Task.Run(
                    () => ProductPhotoProcessor.Process(bytes, PhotoCrop.FourThree), ct);
                if (set is null) { failed++; continue; }

                try
                {
                    var dto = await Ctx.Api.UploadProductImageAsync(product.Id, new ProductImageUploadRequest
                    {
                        ContentType = set.SmallContentType,
                        Base64 = Convert.ToBase64String(set.Small),
                    }, ct);
                    Replace(dto);
                    SetQrProductState(product.Id, null); // var olan QR durumunu uydurma, bilinmediğini işaretle
                    done++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    continue;
                }
                try
                {
                    await Ctx.Api.UploadQrMenuImageAsync(product.Id,
                        new QrMenuImageUploadRequest
                        {
                            ContentType = "image/jpeg",
                            Base64 = Convert.ToBase64String(set.Large),
                        }, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
        });
        // The progress text is replaced by the message that existed before the run plus the
        // counts, e.g. " 5 ürüne hazır görsel eklendi; 2 ürün eklenemedi."
        Message = baseMessage + (failed == 0
            ? $" {done} ürüne hazır görsel eklendi."
            : $" {done} ürüne hazır görsel eklendi; {failed} ürün eklenemedi.");
        return (done, failed);
    }

    // ------------------------------------------------------------- istasyon rotası

    public ProductBulkPanel Bulk => _bulk ??= new ProductBulkPanel(this);

    public bool HasPrintingSettings => _printing is not null;

    /// <summary>
    /// An ApiException leaves the settings null, which hides the pickers and silences no-printer
    /// warnings instead of failing the load.
    /// </summary>
    private async Task LoadPrintingAsync(CancellationToken ct)
    {
        try { _printing = await Ctx.Api.GetPrintingSettingsAsync(ct); }
        catch (ApiException) { _printing = null; }
        OnPropertyChanged(nameof(HasPrintingSettings));
    }

    /// <summary>
    /// Uses the category's saved stations first; without them, the routing's category-name link,
    /// matched case-insensitively; otherwise an empty list.
    /// </summary>
    internal List<string> GroupStations(CategoryDto? c)
    {
        if (c is null) return [];
        var saved = StationsOf(c.KitchenStation, c.ExtraStations);
        if (saved.Count > 0 || _printing is null) return saved;
        foreach (var (name, link) in _printing.Routing.CategoryStations)
            if (name.Equals(c.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(link))
                return [link];
        return [];
    }

    /// <summary>
    /// Checks the product's own stations, else the category's, else the routing default. It reports
    /// true when none of them maps to a non-blank printer; for example, station "Bar" with routes
    /// {"bar": ""} gives true.
    /// </summary>
    internal bool HasNoPrinter(ProductDto p, CategoryDto? c)
    {
        var routing = _printing;
        if (routing is null) return false; // ayar henüz gelmediyse susar
        var routes = new Dictionary<string, string>(routing.Routing.Stations, StringComparer.OrdinalIgnoreCase);
        var own = StationsOf(p.KitchenStation, p.ExtraStations);
        var stations = own.Count > 0 ? own : GroupStations(c);
        if (stations.Count == 0) stations = [routing.Routing.DefaultStation];
        return !stations.Any(x => routes.TryGetValue(x, out var d) && !string.IsNullOrWhiteSpace(d));
    }

    /// <summary>
    /// Main station first, then extras without copies of it: ("Mutfak", ["mutfak", "Bar"]) gives
    /// ["Mutfak", "Bar"]. A blank main yields an empty list even when extras exist.
    /// </summary>
    internal static List<string> StationsOf(string? main, IReadOnlyList<string>? extras)
        => string.IsNullOrWhiteSpace(main)
            ? []
            : [main, .. (extras ?? []).Where(e => !e.Equals(main, StringComparison.OrdinalIgnoreCase))];

    /// <summary>
    /// With settings loaded, lists the routing stations not mapped to a label printer. Without
    /// them, it lists every station used by products and categories. The result is deduplicated
    /// case-insensitively and sorted in current culture.
    /// </summary>
    internal IReadOnlyList<string> StationChoices
    {
        get
        {
            IEnumerable<string> fromRouting;
            if (_printing is { } printing)
            {
                var labels = printing.Printers.Where(x => x.Kind == PrinterKind.Label)
                    .Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                fromRouting = printing.Routing.Stations.Where(kv => !labels.Contains(kv.Value)).Select(kv => kv.Key);
            }
            else
            {
                fromRouting = _allProducts.SelectMany(p => StationsOf(p.KitchenStation, p.ExtraStations))
                                .Concat(_allCategories.SelectMany(c => StationsOf(c.KitchenStation, c.ExtraStations)));
            }

            return fromRouting.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        }
    }

    /// <summary>
    /// Product stations equal to the category's are treated as no override, so the picker shows the
    /// product as inheriting. The category hook rebuilds the picker for the new category and keeps
    /// the user's stations unless they now equal the category's.
    /// </summary>
    private void AttachPicker(ProductEditModel e, ProductDto? p)
    {
        if (_printing is null) { e.PrinterPicker = null; return; }
        var catStations = GroupStations(e.Category);
        var own = p is null ? [] : StationsOf(p.KitchenStation, p.ExtraStations);
        if (own.SequenceEqual(catStations, StringComparer.OrdinalIgnoreCase)) own = [];
        e.PrinterPicker = Watched(new PrinterPickerModel(_printing, catStations, own, e.Category?.Name));
        e.CategoryChangedHook = () =>
        {
            if (_printing is null || e.PrinterPicker is not { } cur) return;
            var keep = cur.RequestStations.ToList();
            var fresh = GroupStations(e.Category);
            if (keep.SequenceEqual(fresh, StringComparer.OrdinalIgnoreCase))
                keep = [];
            e.PrinterPicker = Watched(new PrinterPickerModel(_printing, fresh, keep, e.Category?.Name));
            OnPropertyChanged(nameof(RouteText));
        };

        e.TabChangedHook = tab => OnCardTabChanged(e, tab);
    }

    /// <summary>Özet şeridindeki yönlendirme satırı seçim ekranıyla aynı cümleyi okusun.</summary>
    private PrinterPickerModel Watched(PrinterPickerModel picker)
    {
        picker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PrinterPickerModel.Summary)) OnPropertyChanged(nameof(RouteText));
        };
        return picker;
    }

    /// <summary>
    /// Built once and cached in Recipe; stays null until MenuData and License are set. The access
    /// callback captures the license current at creation. If the stock menu offers a Recipes entry,
    /// that entry is applied to the new section.
    /// </summary>
    private RecipesSection? EnsureRecipe()
    {
        if (Recipe is not null) return Recipe;
        if (MenuData is null || License is null) return null;

        var catalog = new StockCatalog(Ctx) { LicenseOrDefault = License };
        var license = License;
        var recipe = new RecipesSection(new InventoryContext(Ctx, Run, catalog, () => StockAccess.From(Ctx.Session, license), MenuData));
        if (StockAccess.From(Ctx.Session, license).Menu().FirstOrDefault(m => m.Kind == StockSectionKind.Recipes) is { } shell)
            recipe.Apply(shell);
        return Recipe = recipe;
    }

    /// <summary>
    /// The Recipe tab opens the editor only for a stored product and keeps the task in
    /// RecipeOpenTask. Other tabs reload stock when the recipe editor is shown.
    /// </summary>
    private void OnCardTabChanged(ProductEditModel e, ProductCardTab tab)
    {
        if (tab == ProductCardTab.Recipe && e.Id is { } id)
        {
            RecipeOpenTask = OpenRecipeAsync(e, id);
            return;
        }
        if (e.Id is { } sid && ShowRecipeEditor)
            Stock.LoadAsync(sid);
    }

    /// <summary>Ürün kartının Reçete sekmesi: stok bölümünün reçete düzenleyicisini bu ürünle açar.</summary>
    private async Task OpenRecipeAsync(ProductEditModel e, Guid id)
    {
        var recipe = EnsureRecipe();
        if (recipe is null) return;
        await recipe.OpenProductAsync(id);
    }

    /// <summary>
    /// The picker starts with no inherited stations, only the category's own under the "Bu grupta
    /// seçildi" label, and is null until settings load.
    /// </summary>
    private void AttachCategoryPicker(CategoryDto? c) => CategoryPicker = _printing is null ? null
        : new PrinterPickerModel(_printing, [], StationsOf(c?.KitchenStation, c?.ExtraStations), c?.Name, "Bu grupta seçildi");
}
