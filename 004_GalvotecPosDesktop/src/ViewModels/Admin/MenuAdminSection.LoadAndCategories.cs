using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Ürünler ve Menü — kategoriler ile onların altındaki ürünler tek yerde. Şef, hangi kategoride
/// hangi ürünler olduğunu bu listede görür, ürün ve kategori ekleme/düzenleme bunun içinde açılır.
/// </summary>
public sealed partial class MenuAdminSection : AdminSection
{
    // QR menü fotoğraf rozetleri: kategori ve ürün durumları bilgi uçlarından bir kez çekilir;
    // okunamazsa rozet boş kalır. Kategori fotoğrafı kapalıyken istenmez — bkz. `_qrLocked`.
    private async Task LoadQrImageStatesAsync(CancellationToken ct)
    {
        // With the category photo hidden, both lookups report Empty instead of unknown, so no
        // badge waits on a fetch that is never made.
        _qrLocked = !ShowCategoryPhoto;
        if (_qrLocked)
        {
            _qrCategoryStates = null;
            _qrProductStates = null;
            return;
        }
        var fetch = new QrStateFetch();
        // Registering the fetch before the first await lets SetQrCategoryState and
        // SetQrProductState reach it while the reads are still running.
        _qrFetches.Add(fetch);
        _qrLatestFetch = fetch;
        try
        {
            Dictionary<Guid, QrMenuImageState>? categories = null;
            Dictionary<Guid, QrMenuImageState>? products = null;
            try
            {
                var cats = await Ctx.Api.GetQrMenuCategoriesAsync(ct);
                categories = cats.ToDictionary(c => c.CategoryId, c => c.ImageState);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            try
            {
                var prods = await Ctx.Api.GetQrMenuProductsAsync(ct);
                products = prods.ToDictionary(p => p.ProductId, p => p.ImageState);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // Bu arada daha yeni bir okuma başladıysa sonuç bırakılır; değilse okuma sürerken
            // yapılan kaydetme/silme değişiklikleri sonucun üzerine uygulanır.
            if (!ReferenceEquals(fetch, _qrLatestFetch)) return;
            foreach (var (id, state) in fetch.Categories) SetState(ref categories, id, state);
            foreach (var (id, state) in fetch.Products) SetState(ref products, id, state);
            _qrCategoryStates = categories;
            _qrProductStates = products;
        }
        finally { _qrFetches.Remove(fetch); }
    }

    /// <summary>Bölüme dönünce QR fotoğraf durumlarını tazele; ilk seçimde tam yükleme.</summary>
    public override async Task OnSelectedAsync()
    {
        if (!IsLoaded)
        {
            await EnsureLoadedAsync();
            return;
        }
        MenuCategoryRow? selected = SelectedCategory;
        // The state is captured before refreshing so the photo panel reloads only when the refresh
        // actually changed this category's state.
        QrMenuImageState? before = QrCategoryState(selected?.Id);
        await Run(LoadQrImageStatesAsync);
        // The selection is checked by reference because it may have changed or been rebuilt during
        // the await; in that case the panel is left alone.
        if (ShowCategoryPhoto && selected is not null
            && ReferenceEquals(selected, SelectedCategory)
            // Kullanıcının seçtiği, henüz kaydedilmemiş bir fotoğraf ezilmesin.
            && !CategoryPhoto.HasPendingPhoto)
        {
            QrMenuImageState? after = QrCategoryState(selected.Id);
            if (after != before)
            {
                await CategoryPhoto.LoadAsync(selected.Id, selected.Name, after);
            }
        }
    }

    /// <summary>Bir fotoğraf kaydedildi/silindi: durum hemen yazılır ve sürmekte olan okumalara
    /// da iletilir ki onların eski sonucu bunu ezmesin.</summary>
    private void SetQrCategoryState(Guid id, QrMenuImageState? state)
    {
        SetState(ref _qrCategoryStates, id, state);
        // Every in-flight fetch gets the same value, including null for a deletion. When that
        // fetch finishes, it removes the entry instead of restoring the stale server state.
        foreach (var fetch in _qrFetches) fetch.Categories[id] = state;
    }

    private void SetQrProductState(Guid id, QrMenuImageState? state)
    {
        SetState(ref _qrProductStates, id, state);
        foreach (var fetch in _qrFetches) fetch.Products[id] = state;
    }

    private static void SetState(
        ref Dictionary<Guid, QrMenuImageState>? states, Guid id, QrMenuImageState? state)
    {
        // A null state means unknown and removes the entry. The map is created lazily on the first
        // known state, so a failed read can still receive later updates.
        if (state is { } known) (states ??= new())[id] = known;
        else states?.Remove(id);
    }

    /// <summary>Kategorinin QR fotoğraf durumu: <c>null</c> = durum bilinmiyor.</summary>
    internal QrMenuImageState? QrCategoryState(Guid? id) =>
        _qrLocked ? QrMenuImageState.None
        : id is { } known && _qrCategoryStates?.TryGetValue(known, out var state) == true ? state
        : null;

    internal QrMenuImageState? QrProductState(Guid id) =>
        _qrLocked ? QrMenuImageState.None
        : _qrProductStates?.TryGetValue(id, out var state) == true ? state
        : null;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // QR fotoğraf durumları diğer yüklemelerle birlikte başlar, sonra beklenir.
        var qrStates = LoadQrImageStatesAsync(ct);
        var cats = await Ctx.Api.GetCategoriesAsync(ct);
        var products = await Ctx.Api.GetProductsAsync(ct);
        var taxes = await Ctx.Api.GetTaxRatesAsync(ct);
        var groups = await Ctx.Api.GetModifierGroupsAsync(ct);
        await LoadPrintingAsync(ct);
        await qrStates;

        TaxRates.Clear();
        foreach (var t in taxes.Where(t => t.IsActive)) TaxRates.Add(t);
        ModifierGroups.Clear();
        foreach (var g in groups) ModifierGroups.Add(g);

        _allCategories = cats.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        _allProducts = products;
        // Stock states are loaded after the product list, and Rebuild reads them, so the badges
        // and the no-stock filter are ready on the first draw.
        _stockStates = await LoadStockStatesAsync(ct);
        IsLoaded = true;
        Rebuild();
        OnPropertyChanged(nameof(QuickHint));
    }

    /// <summary>Stok modülü lisanslı değilse ya da stok okunamazsa <c>null</c> (rozet basılmaz);
    /// aksi hâlde stok kalemine bağlı ürünler "Hazır", reçetesi olanlar "Reçete".</summary>
    private async Task<Dictionary<Guid, string>?> LoadStockStatesAsync(CancellationToken ct)
    {
        // Without the inventory module, null turns off both the stock badge and the no-stock
        // filter.
        if (License is not { } license || !license.HasModule(LicensedModule.Inventory)) return null;
        try
        {
            var states = new Dictionary<Guid, string>();
            // Only the first page of 500 stock items is read. A linked product beyond that page
            // gets no "Hazır" entry.
            var items = await Ctx.Api.GetStockItemsAsync(null, null, false, 1, 500, ct);
            foreach (var item in items.Items)
            {
                if (item.LinkedProductId is { } productId) states[productId] = "Hazır";
            }
            var recipes = await Ctx.Api.GetRecipesAsync(null, ct);
            // Recipes are written after stock links, so a product with both shows "Reçete".
            foreach (var recipe in recipes) states[recipe.ProductId] = "Reçete";
            return states;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>Kategori listesini yeniden kurar. Seçili kategori listede yoksa ilk kategoriye
    /// (tüm kategoriler gösteriliyorsa hiçbirine) döner.</summary>
    private void Rebuild()
    {
        var selectedId = SelectedCategory?.Id;

        Categories.Clear();
        foreach (var category in _allCategories)
        {
            if (!category.IsActive && !ShowInactive) continue;
            // The count follows the same active rule as FilterProducts, so the sidebar number
            // matches the rows shown when the category is opened without a search or filters.
            var count = _allProducts.Count(p => p.CategoryId == category.Id && (p.IsActive || ShowInactive));
            Categories.Add(new MenuCategoryRow(category, count));
        }

        // Yeni ürün/kategori sheetindeki kategori seçici — pasif kategoriye ürün atanamasın.
        CategoryChoices.Clear();
        foreach (var category in _allCategories.Where(c => c.IsActive))
            CategoryChoices.Add(category);

        // If the previous selection is gone, the first visible category is chosen. In the
        // all-categories view, the selection stays null instead.
        var reselect = Categories.FirstOrDefault(c => c.Id == selectedId)
            ?? (ShowAllCategories ? null : Categories.FirstOrDefault());
        // Seçim aynı kalırsa süzme kendiliğinden tetiklenmez — liste elle yenilenir.
        var forceRefresh = reselect is null ? selectedId is null : reselect.Id == selectedId;
        SelectedCategory = reselect;
        if (reselect is null || forceRefresh) FilterProducts();
        RaiseLayout();
    }

    private void FilterProducts()
    {
        Products.Clear();
        var query = _allProducts.Where(p => p.IsActive || ShowInactive);
        var text = SearchText.Trim();
        // Diyakritik + büyük/küçük harf soyulmuş, TR tipografiden bağımsız sabit biçim.
        var search = TextFold.Normalize(text);
        // Her satır için kategori adı tekrar taranmasın diye bir kez haritala.
        var categories = _allCategories.ToDictionary(c => c.Id);
        if (search.Length > 0)
        {
            // Arama her zaman tüm kataloğa bakar — bulunan ürünün kategorisi görünsün ki kimin ne olduğu anlaşılsın.
            query = query.Where(p => Matches(p, search));
        }
        else if (SelectedCategory is { } category)
        {
            query = query.Where(p => p.CategoryId == category.Id);
        }
        else if (!ShowAllCategories)
        {
            // With no search, no category and the all-categories view off, the table is
            // intentionally empty.
            query = Enumerable.Empty<ProductDto>();
        }
        // Filtreler arama/kategori süzümesine eklenir — onlardan *sonra*.
        if (FilterSoldOut) query = query.Where(p => p.SoldOutAt is not null);
        if (FilterNoPhoto) query = query.Where(p => p.ImageUrl is null);
        // The no-stock filter is ignored while stock states are unknown, so an unlicensed or
        // failed load does not hide every product.
        if (FilterNoStock && _stockStates is not null) query = query.Where(p => !_stockStates.ContainsKey(p.Id));
        if (FilterNoPrinter) query = query.Where(p => HasNoPrinter(p, categories.GetValueOrDefault(p.CategoryId)));
        var grouped = search.Length > 0 || ShowAllCategories;
        foreach (var p in grouped
            ? query.OrderBy(p => categories.TryGetValue(p.CategoryId, out var c) ? c.SortOrder : int.MaxValue)
                .ThenBy(p => p.SortOrder).ThenBy(p => p.Name)
            // Tek kategoride ürünün yanında kategori sütunu tekrar etmesin diye rozet de basmayalım.
            : query.OrderBy(p => p.SortOrder).ThenBy(p => p.Name))
        {
            var category = categories.GetValueOrDefault(p.CategoryId);
            Products.Add(new MenuProductRow(p, category, StockTextOf(p.Id), grouped, GroupStations(category),
                HasNoPrinter(p, category), _selectedProducts.Contains(p.Id), RowSelectionChanged));
        }
        OnPropertyChanged("NoPrinterFilterText");
        OnPropertyChanged("AllRowsSelected");
        OnPropertyChanged("ProductsEmpty");
        OnPropertyChanged("NoMatches");
        OnPropertyChanged("HasActiveFilter");
        OnPropertyChanged("ShowTable");
        OnPropertyChanged("HeaderCount");
        OnPropertyChanged("InactiveCount");
        OnPropertyChanged("InactiveText");
        OnPropertyChanged("AllProductCount");
        OnPropertyChanged("ShowStockFilter");
        OnPropertyChanged("SoldOutFilterText");
        OnPropertyChanged("NoStockFilterText");
        OnPropertyChanged("NoPhotoFilterText");
    }

    /// <summary>Stok rozeti metni: stok durumları yüklenmediyse <c>null</c>, ürün stoğa ya da
    /// reçeteye bağlı değilse "Stok yok".</summary>
    private string? StockTextOf(Guid productId) => _stockStates?.GetValueOrDefault(productId, "Stok yok");

    /// <summary>Katlanmış arama metni ürünün adında, kısa kodunda ya da barkodunda geçiyor mu.</summary>
    private static bool Matches(ProductDto p, string search) =>
        TextFold.Normalize(p.Name).Contains(search, StringComparison.Ordinal)
        || TextFold.Normalize(p.ShortCode ?? string.Empty).Contains(search, StringComparison.Ordinal)
        || TextFold.Normalize(p.Barcode ?? string.Empty).Contains(search, StringComparison.Ordinal);

    /// <summary>Önbellekteki ürünü düzenlenmiş hâliyle değiştirir ya da yeni ürünü ekler.</summary>
    private void Replace(ProductDto dto)
    {
        // The list is rebuilt instead of edited in place, so anything still enumerating the old
        // list is not affected.
        _allProducts = _allProducts.Any(p => p.Id == dto.Id)
            ? _allProducts.Select(p => p.Id == dto.Id ? dto : p).ToList()
            : _allProducts.Append(dto).ToList();
    }

    // ---------- DTO <-> form kalemi ----------

    internal static ProductRequest RequestOf(ProductDto p) => new()
    {
        CategoryId = p.CategoryId,
        Name = p.Name,
        Description = p.Description,
        Price = p.Price,
        TaxRateId = p.TaxRateId,
        Barcode = p.Barcode,
        ShortCode = p.ShortCode,
        KitchenStation = p.KitchenStation,
        IsOpenPrice = p.IsOpenPrice,
        SortOrder = p.SortOrder,
        IsActive = p.IsActive,
        Portions = p.Portions.Select(x => new PortionRequest { Id = x.Id, Name = x.Name, Price = x.Price, SortOrder = x.SortOrder }).ToList(),
        ModifierGroupIds = p.ModifierGroupIds.ToList(),
        SaleUnit = p.SaleUnit,
        ScalePlu = p.ScalePlu,
    };

    private bool Guard()
    {
        Error = null;
        if (CanWrite) return true;
        Error = Strings.Lic_ReadOnly;
        return false;
    }

    // ---------- kategoriler ----------

    [RelayCommand]
    private void ShowTemplates()
    {
        Error = null;
        Editing = null;
        Templates.Open();
        Mode = MenuMode.Templates;
    }

    [RelayCommand]
    private void ShowPaste()
    {
        Error = null;
        Editing = null;
        Paste.Open();
        Mode = MenuMode.Paste;
    }

    [RelayCommand]
    private void ShowPriceChange()
    {
        Error = null;
        Editing = null;
        Prices.Open();
        Mode = MenuMode.PriceChange;
    }

    [RelayCommand]
    private async Task ShowScaleBarcodeAsync()
    {
        Error = null;
        Editing = null;
        Mode = MenuMode.ScaleBarcode;
        await Scale.OpenAsync();
    }

    [RelayCommand]
    private async Task ExportScalePluAsync()
    {
        Error = null;
        // The same product list is used for the count check and for the CSV, so the message count
        // matches what was written.
        var items = ScaleBarcode.PluProducts(_allProducts);
        if (items.Count == 0)
        {
            Error = "Terazi ürün kodu girilmiş, kiloyla satılan ürün yok. Ürün kartında \"Kiloyla satılır\" ve \"Terazi ürün kodu\"nu doldurun.";
            return;
        }
        var path = await Ctx.Dialogs.PickSaveFileAsync(
            $"terazi-plu-{DateTime.Now:yyyyMMdd}.csv", "CSV dosyası (*.csv)|*.csv");
        if (path is null) return;
        try
        {
            // UTF-8 BOM: Türkçe karakterleri Excel de doğru açsın.
            await File.WriteAllTextAsync(path, ScaleBarcode.PluCsv(_allProducts), new UTF8Encoding(true));
            Message = $"{items.Count} ürün terazi listesine yazıldı: {path}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void BackToEditor()
    {
        Error = null;
        Mode = MenuMode.Editor;
    }

    [RelayCommand]
    private void StartManual() => NewCategory();

    // ---------- ürünler ----------

    /// <summary>Kaydetme/silme sonrası tam yeniden yükleme.</summary>
    internal Task ReloadAsync(Guid? selectCategoryId = null)
    {
        // IsLoaded is cleared first, so OnSelectedAsync falls back to a full load if the section
        // is reopened during the reload.
        IsLoaded = false;
        Categories.Clear();
        Products.Clear();
        return LoadAsync(default);
    }

    [RelayCommand]
    private void NewCategory()
    {
        Error = null;
        Editing = null;
        CategoryFormIsNew = true;
        CategoryName = string.Empty;
        CategoryColor = CategoryPalette.Next(_allCategories.Count);
        // The change hook is called explicitly, because the palette may return the colour already
        // set, and then no change event fires.
        OnCategoryColorChanged(CategoryColor);
        AttachCategoryPicker(null);
        CategoryFormOpen = true;
    }

    [RelayCommand]
    private void EditCategory()
    {
        var row = SelectedCategory;
        if (row is null) return;
        Error = null;
        CategoryFormIsNew = false;
        CategoryName = row.Name;
        // A category with no stored colour opens with the first palette colour.
        CategoryColor = row.Color ?? CategoryPalette.Next(0);
        OnCategoryColorChanged(CategoryColor);
        AttachCategoryPicker(row.Dto);
        CategoryFormOpen = true;
    }

    /// <summary>Renk seçicide bir renk tıklandı.</summary>
    [RelayCommand]
    private void PickColor(ColorSwatch? swatch)
    {
        if (swatch is not null) CategoryColor = swatch.Hex;
    }

    [RelayCommand]
    private void CancelCategory()
    {
        CategoryFormOpen = false;
        Error = null;
    }

    [RelayCommand]
    private async Task SaveCategoryAsync()
    {
        if (!Guard()) return;
        var color = CategoryColor.Trim();
        var added = CategoryFormIsNew;
        var existing = added ? null : SelectedCategory?.Dto;
        // The stations come from the printer picker when there is one; otherwise an edited
        // category keeps its own.
        var stations = CategoryPicker?.RequestStations.ToList();
        var request = new CategoryRequest
        {
            Name = CategoryName.Trim(),
            Color = color,
            SortOrder = existing?.SortOrder ?? _allCategories.Count,
            KitchenStation = stations is not null ? stations.FirstOrDefault() ?? string.Empty : existing?.KitchenStation ?? string.Empty,
            Stations = stations ?? existing?.ExtraStations?.ToList(),
            IsActive = existing?.IsActive ?? true,
        };
        CategoryDto? dto = null;
        // A duplicate-name or in-use error from the server is shown by Run and keeps the form open
        // with the user's input.
        if (!await Run(async ct => dto = await Ctx.Api.SaveCategoryAsync(existing?.Id, request, ct)) || dto is null) return;
        await ReloadAsync(selectCategoryId: dto.Id);
        CategoryFormOpen = false;
        Error = null;
        Message = added ? "Kategori eklendi." : "Kategori güncellendi.";
    }

    /// <summary>Seçili kategoriyi bir yukarı/aşağı taşır ve yeni sırayı kaydeder; sınırdaysa
    /// hiçbir şey yapmaz.</summary>
    [RelayCommand]
    private async Task MoveCategoryAsync(string direction)
    {
        var row = SelectedCategory;
        if (row is null || !Guard()) return;
        var order = _allCategories.Select(x => x.Id).ToList();
        // Swap reports false at either end of the list, so no request is sent when nothing moved.
        if (!Swap(order, row.Id, direction == "up" ? -1 : 1)) return;
        if (await Run(ct => Ctx.Api.ReorderCategoriesAsync(order, ct)))
            await ReloadAsync(row.Id);
    }
}
