/*
 * Serves the back-office side of a QR menu: its publish status, branding settings, logo,
 * per-product menu details and images, sold-out flags, and QR codes for each table. Reads combine
 * the live menu snapshot with QR metadata from QrMenuStore, so products never opened here still
 * show with default metadata. Each write first goes through AuthorizeAsync, then saves the record,
 * then calls `_signal.Changed()`. Uploaded images are stored locally by QrMenuImageFiles and
 * recorded as Pending, while any earlier cloud copy is queued for deletion. GetStatusAsync
 * compares the stored publish state, the pending image count and a freshly built snapshot version.
 */
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using RestaurantSettings = Galvotec.Pos.Core.Settings.RestaurantSettings;

namespace Galvotec.Pos.Server.QrMenu;

public sealed class QrMenuService
{
    private readonly PosDbContext _db;
    private readonly OpContextFactory _ops;
    private readonly MenuService _menu;
    private readonly QrMenuPublisher _publisher;
    private readonly QrMenuImageQueue _queue;
    private readonly QrMenuImageFiles _files;
    /// <summary>
    /// Every write method calls Changed() on this only after its record has been saved;
    /// RemoveLogoAsync and RemoveImageAsync return early without calling it when there is nothing
    /// to remove.
    /// </summary>
    private readonly QrMenuSignal _signal;
    private readonly ProductAvailabilityService _availability;
    private readonly IQrMenuCloudClient _cloud;
    private readonly IQrMenuCampaignSource _campaigns;
    private readonly IQrTableKeyProvider _tableKey;
    private readonly QrMenuLicense _license;
    private readonly IOptionsMonitor<QrMenuOptions> _options;
    private readonly TimeProvider _time;

    public QrMenuService(PosDbContext db, OpContextFactory ops, MenuService menu,
        QrMenuPublisher publisher, QrMenuImageQueue queue, QrMenuImageFiles files,
        QrMenuSignal signal, IQrMenuCloudClient cloud, IQrMenuCampaignSource campaigns,
        IQrTableKeyProvider tableKey, QrMenuLicense license,
        IOptionsMonitor<QrMenuOptions> options, TimeProvider time,
        ProductAvailabilityService availability)
    {
        _db = db;
        _ops = ops;
        _menu = menu;
        _publisher = publisher;
        _queue = queue;
        _files = files;
        _signal = signal;
        _cloud = cloud;
        _campaigns = campaigns;
        _tableKey = tableKey;
        _license = license;
        _options = options;
        _time = time;
        _availability = availability;
    }

    /// <summary>
    /// Read from CurrentValue on each access, so option changes take effect without rebuilding the
    /// service. A blank value falls back to the default, and trailing slashes are trimmed: a
    /// configured "x/" becomes "x", so joined menu and table URLs never get a double slash.
    /// </summary>
    private string PublicBase => string.IsNullOrWhiteSpace(_options.CurrentValue.PublicBaseUrl)
        ? QrMenuOptions.DefaultPublicBaseUrl
        : _options.CurrentValue.PublicBaseUrl.TrimEnd('/');

    /// <summary>
    /// Every method that writes, plus PublishNowAsync, goes through here with its own operation
    /// code, while the read methods do not. The returned context's Now and UserName are what the
    /// store saves alongside each change.
    /// </summary>
    private async Task<OpContext> AuthorizeAsync(string operation, CancellationToken ct)
    {
        var ctx = await _ops.CreateAsync(operation, ct: ct);
        ctx.Require(Permission.ManageSettings);
        return ctx;
    }

    // --- Durum ---

    public async Task<QrMenuStatusDto> GetStatusAsync(CancellationToken ct)
    {
        var settings = await QrMenuStore.GetSettingsAsync(_db, ct);
        var state = await QrMenuStore.GetStateAsync(_db, ct);
        var metas = await QrMenuStore.GetProductsAsync(_db, ct);
        var snapshot = (await _menu.GetSnapshotAsync(ct)).Snapshot;
        // Visible means active and not hidden. A product with no stored metadata counts as
        // visible, so new menu items appear without first being opened here.
        var active = snapshot.Products.Where(p => p.IsActive).Select(p => p.Id).ToHashSet();
        var visible = active.Where(id => !metas.TryGetValue(id, out var m) || !m.Hidden).ToList();
        var soldOut = snapshot.Products.Where(p => p.IsActive && p.SoldOutAt is not null).Select(p => p.Id).ToHashSet();
        var categories = await QrMenuMetaStore.GetCategoriesAsync(_db, ct);
        // Pending counts the logo, product images and category images together. A single pending
        // logo is enough to turn the state into Pending.
        var pending = (settings.Logo?.State == QrMenuImageState.Pending ? 1 : 0)
            + metas.Values.Count(m => m.Image is { State: QrMenuImageState.Pending })
            + categories.Values.Count(m => m.Image is { State: QrMenuImageState.Pending });
        var cloudReady = _cloud.IsReady;
        var slugValid = QrMenuSlug.IsValid(settings.Slug);

        var publish = QrMenuPublishState.Off;
        // The checks run in priority order: missing settings, then Offline, then a stored error,
        // then pending work. A menu that is offline and also has pending images reports Offline.
        // When the module or menu is disabled, the result stays Off whatever the state
        // holds.
        if (_license.Enabled && settings.Enabled)
        {
            if (!slugValid || !cloudReady || string.IsNullOrWhiteSpace(settings.DisplayName))
                publish = QrMenuPublishState.NotConfigured;
            else if (state.Offline)
                publish = QrMenuPublishState.Offline;
            else if (state.LastError is not null)
                publish = QrMenuPublishState.Error;
            else if (pending > 0 || state.PublishedVersion is null || state.PublishedSlug != settings.Slug)
                publish = QrMenuPublishState.Pending;
            else
                // Son yayındaki içerik hâlâ canlıyla aynı mı? Veritabanı izlemez;
                // gerçeğin kendisi kıyaslanır.
                publish = (await _publisher.BuildSnapshotAsync(settings, ct, false)).Version
                        == state.PublishedVersion
                    ? QrMenuPublishState.Published
                    : QrMenuPublishState.Pending;
        }

        return new QrMenuStatusDto
        {
            ModuleEnabled = _license.Enabled,
            Enabled = settings.Enabled,
            CloudReady = cloudReady,
            State = publish,
            Slug = slugValid ? settings.Slug : null,
            MenuUrl = slugValid ? QrMenuUrls.Menu(PublicBase, settings.Slug) : null,
            PublicBaseUrl = PublicBase,
            PublishedVersion = state.PublishedVersion,
            LastPublishedAt = state.PublishedAt,
            LastAttemptAt = state.LastAttemptAt,
            LastError = publish is QrMenuPublishState.Offline or QrMenuPublishState.Error ? state.LastError : null,
            PendingImages = pending,
            ProductCount = visible.Count,
            ProductsWithPhoto = visible.Count(id => metas.TryGetValue(id, out var m) && m.Image is { State: QrMenuImageState.Uploaded or QrMenuImageState.Pending }),
            SoldOutCount = visible.Count(soldOut.Contains)
        };
    }

    public async Task<QrMenuStatusDto> PublishNowAsync(CancellationToken ct)
    {
        await AuthorizeAsync(OperationCodes.QrMenuPublish, ct);
        // İstek zaten manuel yayın niyeti taşır.
        await _publisher.RunOnceAsync(force: true, ct);
        // Status is recomputed after the run instead of being taken from the publisher, so the
        // caller sees the stored state the run left behind, including any error it recorded.
        return await GetStatusAsync(ct);
    }

    // --- Ayarlar ---

    public async Task<QrMenuSettingsDto> GetSettingsAsync(CancellationToken ct)
    {
        var settings = await QrMenuStore.GetSettingsAsync(_db, ct);
        // Müşteri hiç özelleştirmediyse başlık/yayın adresi işletmenin
        // gerçek adıyla dolar. Kayıtlı bir özelleştirme kesinlikle ezilmez;
        // boş olanın kayıt yapılmaz, her çağrıda türetilmesi yeterli.
        if (string.IsNullOrEmpty(settings.DisplayName))
        {
            var name = await _db.Settings.AsNoTracking()
                .Select(s => s.RestaurantName)
                .FirstOrDefaultAsync(ct) ?? QrMenuStore.Actor;
            // Only the returned copy changes, and nothing is saved. A stored slug is kept even
            // when the name is derived; otherwise the slug is normalized from that name.
            settings = settings with
            {
                DisplayName = name,
                Slug = string.IsNullOrEmpty(settings.Slug)
                    ? QrMenuSlug.Normalize(name)
                    : settings.Slug
            };
        }

        return ToDto(settings);
    }

    public async Task<QrMenuSettingsDto> UpdateSettingsAsync(QrMenuSettingsRequest r, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuSettingsUpdate, ct);
        // Only trimmed and lowercased, not run through QrMenuSlug.Normalize as CheckSlugAsync
        // does. Input that the checker would clean up can therefore fail validation here.
        var slug = r.Slug.Trim().ToLowerInvariant();
        var errors = new Dictionary<string, string[]>();
        if (!QrMenuSlug.IsValid(slug))
            errors[nameof(r.Slug)] = ["Geçersiz erişim bağlantısı (a–z, 0–9, -)"];
        else if (QrMenuSlug.IsReserved(slug))
            errors[nameof(r.Slug)] = ["Bu bağlantı kullanılamaz"];
        if (!QrMenuThemes.IsValid(r.Theme))
            errors[nameof(r.Theme)] = ["Geçersiz tema"];
        // Slug and theme errors are collected first, so a request with both problems reports both
        // at once.
        if (errors.Count > 0)
            throw new RequestValidationException(errors);

        var current = await QrMenuStore.GetSettingsAsync(_db, ct);
        // Every editable field is replaced from the request, and fields the request does not carry
        // (such as Logo) keep their current values through the `with` copy.
        var next = current with
        {
            Enabled = r.Enabled,
            Slug = slug,
            DisplayName = r.DisplayName.Trim(),
            Tagline = NullIfEmpty(r.Tagline),
            TaglineEn = NullIfEmpty(r.TaglineEn),
            Theme = r.Theme,
            PrimaryColor = NullIfEmpty(r.PrimaryColor)?.ToUpperInvariant(),
            EnglishEnabled = r.EnglishEnabled,
            DefaultLanguage = r.EnglishEnabled && r.DefaultLanguage == "en"
                ? "en"
                : QrMenuConstants.DefaultLanguage,
            Address = NullIfEmpty(r.Address),
            City = NullIfEmpty(r.City),
            Phone = NullIfEmpty(r.Phone),
            ShowPrices = r.ShowPrices
        };
        await QrMenuStore.SaveSettingsAsync(_db, next, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
        return ToDto(next);
    }

    /// <summary>
    /// The third DTO value means available: false when known to be taken or reserved, and null when
    /// it could not be determined. The second value stays true for any slug that passes IsValid.
    /// </summary>
    public async Task<QrMenuSlugCheckDto> CheckSlugAsync(string input, CancellationToken ct)
    {
        var slug = QrMenuSlug.Normalize(input);
        if (!QrMenuSlug.IsValid(slug))
            return new QrMenuSlugCheckDto(slug, false, null, "Harf ve rakamlar kullanın.", null);
        if (QrMenuSlug.IsReserved(slug))
            return new QrMenuSlugCheckDto(slug, false, false, "Bu bağlantı kullanılamaz", slug + "-2");
        if (!_cloud.IsReady)
            return new QrMenuSlugCheckDto(slug, true, null, "Yayın sunucusu hazırlanıyor. Araç yayına hazır olduğunda erişilebilirliği kontrol edilecek.", null);

        try
        {
            var result = await _cloud.CheckSlugAsync(slug, ct);
            return new QrMenuSlugCheckDto(result.Slug, true, result.Available,
                result.Available ? null : result.Reason ?? "Bu erişim bağlantısı alınamaz.", result.Suggestion);
        }
        catch (QrMenuCloudException e)
        {
            return new QrMenuSlugCheckDto(slug, true, null, "Erişilebilirlik denetlenemedi: " + e.Message, null);
        }
    }

    public async Task<QrMenuSettingsDto> SetLogoAsync(QrMenuImageUploadRequest r, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuLogoSet, ct);
        // The upload is decoded and validated before anything is read or written, so a rejected
        // file leaves the stored logo and local file untouched.
        var checkResult = Check(r);
        var current = await QrMenuStore.GetSettingsAsync(_db, ct);
        // The new bytes overwrite the local "logo" file before the record marks the new reference
        // Pending. The old cloud copy is queued for deletion by its CloudId, which may be null
        // when there was no earlier logo.
        await _files.SaveAsync("logo", checkResult.ContentType, checkResult.Bytes, ct);
        await _queue.EnqueueDeleteAsync(current.Logo?.CloudId, ct);
        var next = current with
        {
            Logo = new QrImageRef
            {
                Sha256 = QrMenuRoutes.Sha256Hex(checkResult.Bytes),
                ContentType = checkResult.ContentType,
                State = QrMenuImageState.Pending
            }
        };
        await QrMenuStore.SaveSettingsAsync(_db, next, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
        return ToDto(next);
    }

    public async Task RemoveLogoAsync(CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuLogoRemove, ct);
        var current = await QrMenuStore.GetSettingsAsync(_db, ct);
        // With no logo on record, nothing is deleted, saved or signalled.
        if (current.Logo is null) return;
        _files.Delete("logo");
        await _queue.EnqueueDeleteAsync(current.Logo.CloudId, ct);
        await QrMenuStore.SaveSettingsAsync(_db, current with { Logo = null }, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
    }

    public (byte[] Bytes, string ContentType)? GetLogo() => _files.Read("logo");

    // --- Ürünler ---

    public async Task<IReadOnlyList<QrMenuProductDto>> GetProductsAsync(CancellationToken ct)
    {
        var snapshot = (await _menu.GetSnapshotAsync(ct)).Snapshot;
        var metas = await QrMenuStore.GetProductsAsync(_db, ct);
        var campaigns = await _campaigns.GetActivePricesAsync(_time.GetLocalNow(), ct);
        var categories = snapshot.Categories.ToDictionary(c => c.Id, c => c.Name);
        var categoryOrder = snapshot.Categories.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Products follow their category's position in the snapshot; those whose category is not
        // in it sort last through int.MaxValue, then by SortOrder, then by Name.
        return snapshot.Products
            .Where(p => p.IsActive)
            .OrderBy(p => categoryOrder.GetValueOrDefault(p.CategoryId, int.MaxValue))
            .ThenBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .Select(p => ToDto(p.Id, p.Name, categories.GetValueOrDefault(p.CategoryId), p.Price, p.Description,
                metas.GetValueOrDefault(p.Id) ?? new QrProductMeta(), campaigns.GetValueOrDefault(p.Id), p.SoldOutAt is not null))
            .ToList();
    }

    public async Task<QrMenuProductDto> UpdateProductAsync(Guid id, QrMenuProductRequest r, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuProductUpdate, ct);
        // The product must exist in the database before validation runs, so an unknown id gives
        // NotFoundException even when the request is also invalid.
        var product = await GetProductAsync(id, ct);
        var errors = new Dictionary<string, string[]>();
        // Allergen and diet tag codes must be keys of the catalog dictionaries. One unknown code
        // rejects the whole request.
        if (r.Allergens.Any(a => !QrMenuCatalog.Allergens.ContainsKey(a)))
            errors[nameof(r.Allergens)] = ["Bilinmeyen alerjen"];
        if (r.DietTags.Any(t => !QrMenuCatalog.DietTags.ContainsKey(t)))
            errors[nameof(r.DietTags)] = ["Bilinmeyen etiket"];
        if (errors.Count > 0)
            throw new RequestValidationException(errors);

        var current = await QrMenuStore.GetProductAsync(_db, id, ct);
        var next = current with
        {
            NameEn = NullIfEmpty(r.NameEn),
            DescriptionEn = NullIfEmpty(r.DescriptionEn),
            Ingredients = NullIfEmpty(r.Ingredients),
            IngredientsEn = NullIfEmpty(r.IngredientsEn),
            Allergens = r.Allergens.Distinct().Order(StringComparer.Ordinal).ToList(),
            DietTags = r.DietTags.Distinct().Order(StringComparer.Ordinal).ToList(),
            Calories = r.Calories,
            Protein = QrMenuNutrition.Macro(r.Protein),
            Carbs = QrMenuNutrition.Macro(r.Carbs),
            Fat = QrMenuNutrition.Macro(r.Fat),
            ServingGrams = QrMenuNutrition.Serving(r.ServingGrams),
            Hidden = r.Hidden,
            Featured = r.Featured
        };
        await QrMenuStore.SaveProductAsync(_db, id, next, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
        // The metadata is read back from the store after saving instead of reusing `next`, so the
        // DTO shows whatever the store actually kept.
        return await ToDtoAsync(product, await QrMenuStore.GetProductAsync(_db, id, ct), ct);
    }

    public async Task<QrMenuProductDto> SetSoldOutAsync(Guid id, bool soldOut, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(soldOut
            ? OperationCodes.QrMenuProductSoldOut
            : OperationCodes.QrMenuProductResume, ct);
        var product = await GetProductAsync(id, ct);
        // Sold-out state lives on the product through the availability service, not in QR
        // metadata; ToDtoAsync reads it back fresh from the database.
        await _availability.SetAsync(id, soldOut, Galvotec.Pos.Contracts.Realtime.ProductAvailabilityReasons.QrMenu, ctx.UserName, ctx.Now, ct);
        _signal.Changed();
        return await ToDtoAsync(product, await QrMenuStore.GetProductAsync(_db, id, ct), ct);
    }

    public async Task<QrMenuProductDto> SetImageAsync(Guid id, QrMenuImageUploadRequest r, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuImageSet, ct);
        var product = await GetProductAsync(id, ct);
        var checkResult = Check(r);
        var current = await QrMenuStore.GetProductAsync(_db, id, ct);
        var sha = QrMenuRoutes.Sha256Hex(checkResult.Bytes);
        // Aynı görseli yeniden kırpıp göndermek, zaten hazır olana dokunmaz.
        if (current.Image is { Sha256: var currentSha, State: not QrMenuImageState.Failed } && currentSha == sha)
            return await ToDtoAsync(product, current, ct);

        await _files.SaveAsync(QrMenuImageFiles.Target(id), checkResult.ContentType, checkResult.Bytes, ct);
        // Unlike the logo, the whole previous image reference is queued for deletion, which may be
        // null when the product had no image.
        await _queue.EnqueueDeleteAsync(current.Image, ct);
        var next = current with
        {
            Image = new QrImageRef { Sha256 = sha, ContentType = checkResult.ContentType, State = QrMenuImageState.Pending }
        };
        await QrMenuStore.SaveProductAsync(_db, id, next, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
        return await ToDtoAsync(product, next, ct);
    }

    public async Task RemoveImageAsync(Guid id, CancellationToken ct)
    {
        var ctx = await AuthorizeAsync(OperationCodes.QrMenuImageRemove, ct);
        var current = await QrMenuStore.GetProductAsync(_db, id, ct);
        // Nothing is done and no signal is raised when there is no image; the product itself is
        // not looked up here.
        if (current.Image is null) return;
        _files.Delete(QrMenuImageFiles.Target(id));
        await _queue.EnqueueDeleteAsync(current.Image, ct);
        await QrMenuStore.SaveProductAsync(_db, id, current with { Image = null }, ctx.Now, ctx.UserName, ct);
        _signal.Changed();
    }

    public (byte[] Bytes, string ContentType)? GetImage(Guid id) => _files.Read(QrMenuImageFiles.Target(id));

    // --- Masa QR'ları ---

    public async Task<IReadOnlyList<QrMenuTableQrDto>> GetTablesAsync(CancellationToken ct)
    {
        var settings = await QrMenuStore.GetSettingsAsync(_db, ct);
        // When the stored slug is invalid, a slug normalized from the display name is tried for
        // the URLs; only when that fails too is the request rejected.
        var slug = QrMenuSlug.IsValid(settings.Slug) ? settings.Slug : QrMenuSlug.Normalize(settings.DisplayName);
        if (!QrMenuSlug.IsValid(slug))
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [nameof(settings.Slug)] = ["Önce Yayın → Erişim bağlantısını tanımlayın."]
            });

        var key = _tableKey.GetKey();
        var areas = await _db.Areas.AsNoTracking()
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.SortOrder }, ct);
        var passiveIds = await QrMenuStore.GetPassiveTablesAsync(_db, ct);
        // Inactive tables are listed only if QrMenuStore records them as passive, and each is
        // returned with its inactive flag set.
        var tables = await _db.Tables.AsNoTracking()
            .Where(t => t.IsActive || passiveIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Name, t.AreaId, t.SortOrder, t.IsActive })
            .ToListAsync(ct);
        return tables
            .OrderBy(t => areas.TryGetValue(t.AreaId, out var a) ? a.SortOrder : int.MaxValue)
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.Name)
            .Select(t =>
            {
                // The token depends only on the table key and the table id, so the same table gets
                // the same token on every call as long as the key stays the same.
                var token = QrTableTokens.Create(key, QrTableTokens.CodeFor(t.Id));
                return new QrMenuTableQrDto(t.Id, t.Name, areas.TryGetValue(t.AreaId, out var a) ? a.Name : null,
                    token, QrMenuUrls.Table(PublicBase, slug, token), !t.IsActive);
            })
            .ToList();
    }

    private static QrImageCheck Check(QrMenuImageUploadRequest r)
    {
        byte[] bytes;
        try
        {
            // Bytes that are not valid base64 become a field validation error on Base64 instead of
            // an unhandled FormatException.
            bytes = Convert.FromBase64String(r.Base64);
        }
        catch (FormatException)
        {
            throw new RequestValidationException(new Dictionary<string, string[]>
            {
                [nameof(r.Base64)] = ["Yüklenen dosya çözümlenemedi."]
            });
        }

        // The two numbers are fixed limits handed to the sanitizer, and the checked content type
        // and bytes come back in the result that callers store.
        var result = QrImageSanitizer.Check(bytes, r.ContentType, 307200, 1600);
        if (!result.Ok)
        {
            var message = result.Error switch
            {
                QrImageError.TooLarge => "Görsel çok büyük",
                QrImageError.TooManyPixels => "Görsel çözünürlüğü çok yüksek",
                QrImageError.Unreadable or QrImageError.Empty => "Görsel okunamadı",
                _ => "Desteklenmeyen görsel biçimi (JPEG, PNG veya WebP)"
            };
            throw new RequestValidationException(new Dictionary<string, string[]> { [nameof(r.Base64)] = [message] });
        }
        return result;
    }

    /// <summary>
    /// Loaded without tracking, since callers only read the name, price, description and category
    /// from it.
    /// </summary>
    private async Task<Product> GetProductAsync(Guid id, CancellationToken ct) =>
        await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct)
        ?? throw new NotFoundException("Ürün", id);

    private async Task<QrMenuProductDto> ToDtoAsync(Product p, QrProductMeta meta, CancellationToken ct)
    {
        var category = await _db.Categories.AsNoTracking()
            .Where(c => c.Id == p.CategoryId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        var campaigns = await _campaigns.GetActivePricesAsync(_time.GetLocalNow(), ct);
        // Sold-out state is queried separately instead of taken from `p`, so after SetSoldOutAsync
        // the DTO shows the value just written.
        var soldOut = await _db.Products.AsNoTracking()
            .Where(x => x.Id == p.Id).Select(x => x.SoldOutAt).FirstOrDefaultAsync(ct) is not null;
        return ToDto(p.Id, p.Name, category, p.Price, p.Description, meta, campaigns.GetValueOrDefault(p.Id), soldOut);
    }

    // --- Dönüştürmeler ---

    private static QrMenuProductDto ToDto(Guid id, string name, string? category, decimal price,
        string? description, QrProductMeta meta, QrCampaignPrice? campaign, bool soldOut) => new()
    {
        ProductId = id,
        Name = name,
        CategoryName = category,
        Price = price,
        Description = description,
        NameEn = meta.NameEn,
        DescriptionEn = meta.DescriptionEn,
        Ingredients = meta.Ingredients,
        IngredientsEn = meta.IngredientsEn,
        Allergens = meta.Allergens,
        DietTags = meta.DietTags,
        Calories = meta.Calories,
        Protein = meta.Protein,
        Carbs = meta.Carbs,
        Fat = meta.Fat,
        ServingGrams = meta.ServingGrams,
        SoldOut = soldOut,
        Hidden = meta.Hidden,
        Featured = meta.Featured,
        ImageState = meta.Image?.State ?? QrMenuImageState.None,
        ImageUrl = meta.Image?.CloudUrl,
        CampaignPrice = campaign is not null && campaign.Price < price ? campaign.Price : null,
        CampaignLabel = campaign is not null && campaign.Price < price ? campaign.Label : null
    };

    private static QrMenuSettingsDto ToDto(QrMenuSettingsRecord s) => new()
    {
        Enabled = s.Enabled,
        Slug = s.Slug,
        DisplayName = s.DisplayName,
        Tagline = s.Tagline,
        TaglineEn = s.TaglineEn,
        Theme = s.Theme,
        PrimaryColor = s.PrimaryColor,
        EnglishEnabled = s.EnglishEnabled,
        DefaultLanguage = s.DefaultLanguage,
        Address = s.Address,
        City = s.City,
        Phone = s.Phone,
        ShowPrices = s.ShowPrices,
        HasLogo = s.Logo is not null
    };

    /// <summary>
    /// Whitespace-only input becomes null and anything else is trimmed, so "  x " is stored as "x".
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
