/*
 * Turns the POS menu plus QR metadata, campaign prices, tables and request settings into a public
 * QR menu publish request. Build filters products first, then keeps only the categories and
 * modifier groups those products reference. The request is serialized once with the shared Json
 * options, and those exact bytes are hashed into the version. Anything that changes the bytes also
 * changes the version, including the options, the ordering or culture-sensitive name sorting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.QrMenu;

namespace Galvotec.Pos.Server.QrMenu;

public static class QrMenuSnapshotBuilder
{
    /// <summary>
    /// Web defaults give camelCase names. Null properties are omitted, so blanks that Nz turns into
    /// null vanish from the body.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Rounds to two places only when the promo is non-null, at least zero and strictly below the
    /// price. For example, 9.995 against 12 gives 10.00, while 12 against 12, a negative value or
    /// null all give null.
    /// </summary>
    private static decimal? Promo(decimal? promoPrice, decimal price) =>
        promoPrice is >= 0m && promoPrice < price ? Math.Round(promoPrice.Value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Null, empty or whitespace-only text becomes null; anything else is trimmed, so " Soup "
    /// becomes "Soup".
    /// </summary>
    private static string? Nz(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        return s.Trim();
    }

    /// <summary>
    /// Any kind other than Extra or Remove falls through to the default code.
    /// </summary>
    private static string ModifierKind(Galvotec.Pos.Contracts.ModifierKind kind) => kind switch
    {
        Galvotec.Pos.Contracts.ModifierKind.Extra => "g",
        Galvotec.Pos.Contracts.ModifierKind.Remove => "s",
        _ => "0"
    };

    /// <summary>
    /// Yayın gövdesini kurar: gizlenmemiş aktif ürünler, onların aktif kategori ve seçenek grupları,
    /// yüklenmiş görsellerin bulut kimlikleri, geçerli kampanya fiyatları ve masa kodları. Sürüm
    /// gövdenin SHA-256 özetidir; içerik değişmedikçe aynı kalır.
    /// </summary>
    public static QrMenuSnapshot Build(
        QrMenuSettingsRecord settings,
        MenuSnapshotDto menu,
        IReadOnlyDictionary<Guid, QrProductMeta> metas,
        IReadOnlyDictionary<Guid, QrCategoryMeta> categoryMetas,
        IReadOnlyDictionary<Guid, QrCampaignPrice> campaigns,
        IReadOnlyList<QrTableSource> tables,
        byte[] tableKey,
        QrRequestSettingsRecord requests)
    {
        // An image counts only when it is Uploaded and has a cloud id; otherwise the field is null
        // and left out.
        static string? Uploaded(QrImageRef? image) =>
            image is { State: QrMenuImageState.Uploaded, CloudId: { } id } ? id : null;
        // Only the Uploaded state is checked, so the result is still null when there is no thumb
        // id.
        static string? UploadedThumb(QrImageRef? image) =>
            image is { State: QrMenuImageState.Uploaded } ? image.ThumbCloudId : null;

        // ToDictionary throws on a duplicate id. Dropping inactive entries here also removes
        // products in inactive categories and references to inactive groups below.
        var groups = menu.ModifierGroups.Where(g => g.IsActive).ToDictionary(g => g.Id);
        var categories = menu.Categories.Where(c => c.IsActive).ToDictionary(c => c.Id);
        // Name ties are sorted in the current culture, so the same menu can serialize to different
        // bytes, with a different version, under another culture.
        var products = menu.Products
            .Where(p => p.IsActive && categories.ContainsKey(p.CategoryId)
                && !(metas.GetValueOrDefault(p.Id)?.Hidden ?? false))
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p =>
            {
                // A missing meta record becomes a default one, so the optional fields fall back to
                // its values.
                var meta = metas.GetValueOrDefault(p.Id) ?? new QrProductMeta();
                var campaign = campaigns.GetValueOrDefault(p.Id);
                // A campaign price needs a campaign entry that passes Promo; the campaign labels
                // are published only when it does.
                var promo = campaign is null ? null : Promo(campaign.Price, p.Price);
                // SoldOut is set by either the POS sold-out time or the QR flag. Each portion gets
                // a campaign price only from the per-portion map, checked against that portion's
                // own price.
                return new QrMenuProduct
                {
                    Id = p.Id,
                    CategoryId = p.CategoryId,
                    Name = p.Name,
                    NameEn = Nz(meta.NameEn),
                    Description = Nz(p.Description),
                    DescriptionEn = Nz(meta.DescriptionEn),
                    Ingredients = Nz(meta.Ingredients),
                    IngredientsEn = Nz(meta.IngredientsEn),
                    Price = p.Price,
                    CampaignPrice = promo,
                    CampaignLabel = promo is null ? null : Nz(campaign!.Label),
                    CampaignLabelEn = promo is null ? null : Nz(campaign!.LabelEn),
                    IsOpenPrice = p.IsOpenPrice,
                    SoldOut = p.SoldOutAt is not null || meta.SoldOut,
                    Featured = meta.Featured,
                    ImageId = Uploaded(meta.Image),
                    ThumbImageId = UploadedThumb(meta.Image),
                    Calories = meta.Calories,
                    Protein = meta.Protein,
                    Carbs = meta.Carbs,
                    Fat = meta.Fat,
                    ServingGrams = meta.ServingGrams,
                    SortOrder = p.SortOrder,
                    Portions = p.Portions.OrderBy(x => x.SortOrder).Select(x => new QrMenuPortion(x.Id, x.Name, null, x.Price,
                        campaign?.PortionPrices?.TryGetValue(x.Id, out var portionPrice) == true ? Promo(portionPrice, x.Price) : null)).ToList(),
                    ModifierGroupIds = p.ModifierGroupIds.Where(groups.ContainsKey).ToList(),
                    Allergens = meta.Allergens ?? [],
                    DietTags = meta.DietTags ?? []
                };
            })
            .ToList();

        // A category or group with no published product, such as one whose products are all
        // hidden, is left out.
        var usedCategories = products.Select(p => p.CategoryId).ToHashSet();
        var usedGroups = products.SelectMany(p => p.ModifierGroupIds).ToHashSet();
        // Currency falls back to "TRY" when blank, and "en" is added only when English is enabled.
        // PublicMenu follows the settings' Enabled flag.
        var request = new QrMenuPublishRequest
        {
            Slug = settings.Slug,
            Currency = string.IsNullOrWhiteSpace(menu.Currency) ? "TRY" : menu.Currency,
            Profile = new QrMenuProfile
            {
                DisplayName = settings.DisplayName,
                Tagline = Nz(settings.Tagline),
                TaglineEn = Nz(settings.TaglineEn),
                LogoImageId = Uploaded(settings.Logo),
                Theme = settings.Theme,
                PrimaryColor = Nz(settings.PrimaryColor),
                Languages = settings.EnglishEnabled ? [QrMenuConstants.DefaultLanguage, "en"] : [QrMenuConstants.DefaultLanguage],
                DefaultLanguage = settings.DefaultLanguage,
                Address = Nz(settings.Address),
                City = Nz(settings.City),
                Phone = Nz(settings.Phone),
                ShowPrices = settings.ShowPrices
            },
            Categories = categories.Values.Where(c => usedCategories.Contains(c.Id))
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCulture)
                .Select(c => new QrMenuCategory(c.Id, c.Name, null, c.SortOrder,
                    Uploaded(categoryMetas.GetValueOrDefault(c.Id)?.Image),
                    UploadedThumb(categoryMetas.GetValueOrDefault(c.Id)?.Image)))
                .ToList(),
            Products = products,
            ModifierGroups = groups.Values.Where(g => usedGroups.Contains(g.Id)).OrderBy(g => g.SortOrder)
                .Select(g => new QrMenuModifierGroup(g.Id, g.Name, null, g.MinSelect, g.MaxSelect,
                    g.Modifiers.Where(m => m.IsActive).OrderBy(m => m.SortOrder)
                        .Select(m => new QrMenuModifier(m.Id, m.Name, null, ModifierKind(m.Kind), m.PriceDelta)).ToList()))
                .ToList(),
            Tables = tables.Select(t => new QrMenuTable(QrTableTokens.CodeFor(t.Id), t.Name, t.Passive)).ToList(),
            TableKey = Convert.ToBase64String(tableKey),
            Requests = new QrMenuRequestOptions
            {
                WaiterCall = requests.WaiterCall,
                Bill = requests.Bill,
                Ordering = requests.Ordering,
                OpenFromMinutes = requests.OpenFromMinutes,
                OpenToMinutes = requests.OpenToMinutes
            },
            PublicMenu = settings.Enabled
        };
        // The same bytes are returned as the body and hashed for the version, so the two always
        // match.
        var body = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        return new QrMenuSnapshot(request, body, QrMenuRoutes.Sha256Hex(body));
    }
}
