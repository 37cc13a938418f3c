using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Customers;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Desktop.Services.Api;
using OrganizationEntry = Galvotec.Pos.Desktop.Services.Demo.DemoPosApi.PromotionRow;

namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Arka uc olmadan calisan, <see cref="IPosApi"/> sozlesmesini demo
/// verisiyle karsilayan API.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private (List<ProductBulkLineDto> Lines, int Skipped, List<ProductDto> Affected) ApplyBulk(
        ProductBulkRequest request)
    {
        var lines = new List<ProductBulkLineDto>();
        var affected = new List<ProductDto>();
        // Duplicate ids are dropped first, so a product is changed and counted once. The skipped
        // count is measured against this distinct count.
        var ids = request.ProductIds.Distinct().ToList();

        foreach (var productId in ids)
        {
            // One unknown id fails the whole request. Products handled before it have been worked
            // out but not returned, and this method itself stores nothing.
            if (!_products.TryGetValue(productId, out var product))
            {
                throw Error(DemoMessages.Localizer.InvalidRequest, DemoMessages.Localizer.BulkProductNotFound, HttpStatusCode.BadRequest);
            }

            var (oldValue, newValue, updated) = request.Kind switch
            {
                ProductBulkKind.Category => BulkSetCategory(product, request),
                ProductBulkKind.Tax => BulkSetTaxRate(product, request),
                ProductBulkKind.Stations => BulkSetStations(product, request),
                ProductBulkKind.Price => BulkAdjustPrices(product, request),
                _ => throw Error(DemoMessages.Localizer.InvalidRequest, DemoMessages.Localizer.BulkInvalidMode, HttpStatusCode.BadRequest),
            };

            // A product whose displayed old and new values are equal is counted as skipped and is
            // not returned as affected. The comparison is on the formatted strings, not on the
            // product.
            if (oldValue == newValue)
            {
                continue;
            }

            lines.Add(new ProductBulkLineDto(product.Id, product.Name, oldValue, newValue));
            affected.Add(updated);
        }

        // Skipped equals distinct ids minus changed lines. For example, 5 ids with 2 duplicates
        // and 1 no-op give 3 - 2 = 1.
        return (lines, ids.Count - lines.Count, affected);
    }

    /// <summary>
    /// With no main station the chain is empty even if extras exist. Extras alone never make a
    /// product count as having its own stations.
    /// </summary>
    private static List<string> StationChain(string? main, IReadOnlyList<string>? extras) =>
        main is null ? [] : [main, .. extras ?? []];

    private static ProductBulkSnapshot SnapshotOf(ProductDto product) => new(
        product.Id,
        product.CategoryId,
        product.TaxRateId,
        product.KitchenStation,
        product.ExtraStations,
        product.Price,
        [.. product.Portions.Select(x => new ProductBulkPortionPrice(x.Id, x.Price))],
        (product.ChannelPrices ?? []).Select(c => new ProductBulkChannelPrice(c.PortionId, c.Channel, c.Price)).ToList(),
        null);

    /// <summary>
    /// Toplu degisikligin geri alinmis halini uretir. Urun o degisiklikten
    /// sonra baska bir yoldan degismisse ya da geri alma hicbir seyi
    /// degistirmiyorsa null doner.
    /// </summary>
    private ProductDto? ApplyUndo(ProductDto current, ProductBulkSnapshot snap, ProductBulkKind kind)
    {
        // unchanged is true when there is no after-state, or when the product's own station chain
        // still equals the chain recorded after the bulk change (compared case-insensitively).
        // Category undo and station undo both depend on this to decide whether stations may be
        // restored.
        var unchanged = snap.After is null || StationChain(
                current.KitchenStation, current.ExtraStations)
            .SequenceEqual(
                StationChain(snap.After.KitchenStation, snap.After.ExtraStations),
                StringComparer.OrdinalIgnoreCase);

        switch (kind)
        {
            case ProductBulkKind.Category:
                // If the category was moved again after the bulk change, undoing would overwrite
                // that later move, so the product is left alone and null is returned.
                if (snap.After is not null && current.CategoryId != snap.After.CategoryId)
                {
                    return null;
                }
                var movedBack = current with { CategoryId = snap.CategoryId };
                // Stations go back to the snapshot only when they still match the after-state.
                // Stations edited by hand are kept.
                return unchanged
                    ? movedBack with { KitchenStation = snap.KitchenStation, ExtraStations = snap.ExtraStations?.ToList() }
                    : movedBack;

            case ProductBulkKind.Tax:
                if (snap.After is not null && current.TaxRateId != snap.After.TaxRateId)
                {
                    return null;
                }
                return current with
                {
                    TaxRateId = snap.TaxRateId,
                    TaxRatePercent = _taxRates.TryGetValue(snap.TaxRateId, out var rt)
                        ? rt.RatePercent : current.TaxRatePercent,
                };

            case ProductBulkKind.Stations:
                // A station undo applies only while the stations are exactly as the bulk change
                // left them. Any later edit makes it return null.
                return unchanged
                    ? current with { KitchenStation = snap.KitchenStation, ExtraStations = snap.ExtraStations?.ToList() }
                    : null;

            case ProductBulkKind.Price:
                var oldBy = snap.Portions.ToDictionary(x => x.PortionId, x => x.Price);
                // newBy is null when the snapshot has no after-state. In that case every portion
                // found in the snapshot is restored without checking whether it was edited since
                // the change.
                var newBy = snap.After?.Portions
                    .ToDictionary(x => x.PortionId, x => x.Price);

                var restored = current with
                {
                    // Genel fiyat yalniz toplu degisiklikten sonra elle
                    // degistirilmediyse eski haline doner.
                    Price = snap.After is null || current.Price == snap.After.Price
                        ? snap.Price
                        : current.Price,
                    Portions = current.Portions.Select(x =>
                        oldBy.TryGetValue(x.Id, out var oldPrice)
                        && (newBy is null || (newBy.TryGetValue(x.Id, out var nv) && nv == x.Price))
                            ? x with { Price = oldPrice }
                            : x).ToList(),
                    ChannelPrices = current.ChannelPrices?
                        .Select(x => x with { Price = ChannelPriceFor(snap.ChannelPrices, x) ?? x.Price })
                        .ToList(),
                };

                // Returns null when the undo would change nothing, so the caller can tell "nothing
                // to restore" apart from a real restore.
                return restored.Price == current.Price
                && restored.Portions.SequenceEqual(current.Portions)
                && (restored.ChannelPrices is null
                    || restored.ChannelPrices.SequenceEqual(current.ChannelPrices!))
                    ? null
                    : restored;

            default:
                throw Error(DemoMessages.Localizer.InvalidRequest, DemoMessages.Localizer.BulkInvalidMode, HttpStatusCode.BadRequest);
        }
    }

    private (string Old, string New, ProductDto Product) BulkSetCategory(
        ProductDto product, ProductBulkRequest request)
    {
        if (request.CategoryId is not { } id || !_categories.TryGetValue(id, out var target))
        {
            throw Error(DemoMessages.Localizer.InvalidRequest, DemoMessages.Localizer.BulkCategoryNotFound, HttpStatusCode.BadRequest);
        }

        _categories.TryGetValue(product.CategoryId, out var origin);
        if (product.CategoryId == id)
        {
            // Returned old and new names are equal, so ApplyBulk treats this product as skipped.
            return (target.Name, target.Name, product);
        }

        // Urunun istasyonlari eski kategorininkiyle ayniysa miras alinmis
        // sayilir ve yeni kategoriden miras alsin diye temizlenir.
        var stationless = origin is not null
            && StationChain(product.KitchenStation, product.ExtraStations)
                .SequenceEqual(
                    StationChain(origin.KitchenStation, origin.ExtraStations),
                    StringComparer.OrdinalIgnoreCase);

        return (
            origin?.Name ?? DemoMessages.Localizer.EmptyText,
            target.Name,
            product with
            {
                CategoryId = id,
                KitchenStation = stationless ? null : product.KitchenStation,
                ExtraStations = stationless ? null : product.ExtraStations,
            });
    }

    private (string Old, string New, ProductDto Product) BulkSetTaxRate(
        ProductDto product, ProductBulkRequest request)
    {
        if (request.TaxRateId is not { } id || !_taxRates.TryGetValue(id, out var rate))
        {
            throw Error(DemoMessages.Localizer.BulkTaxRateInvalid, DemoMessages.Localizer.BulkTaxRateNotFound, HttpStatusCode.BadRequest);
        }

        return (
            Oran(product.TaxRatePercent),
            Oran(rate.RatePercent),
            product with { TaxRateId = id, TaxRatePercent = rate.RatePercent });
    }

    private (string Old, string New, ProductDto Product) BulkSetStations(
        ProductDto product, ProductBulkRequest request)
    {
        // A missing category gives an empty group default.
        _categories.TryGetValue(product.CategoryId, out var category);
        var group = StationChain(category?.KitchenStation, category?.ExtraStations);
        var names = request.Stations.Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // GroupDefault is the only mode allowed with no names. It falls to the default arm and
        // gives an empty result, which means "inherit".
        if (request.StationMode != ProductBulkStationMode.Clear && names.Count == 0)
        {
            throw Error(DemoMessages.Localizer.InvalidRequest, DemoMessages.Localizer.BulkStationRequired, HttpStatusCode.BadRequest);
        }
        var own = StationChain(product.KitchenStation, product.ExtraStations);
        // A product with no own stations starts from its category's chain, so Put and Remove act
        // on the stations it actually inherits.
        var start = own.Count > 0 ? own : group;

        var result = request.StationMode switch
        {
            ProductBulkStationMode.Replace => start.Concat(names.Where(n => !start.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList(),
            ProductBulkStationMode.Remove => start.Where(s => !names.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList(),
            ProductBulkStationMode.Clear => names,
            _ => new List<string>(),
        };
        // Grup varsayilanina esit kume ayrica override saklamaz.
        if (result.SequenceEqual(group, StringComparer.OrdinalIgnoreCase))
        {
            result = [];
        }
        var changed = product with
        {
            KitchenStation = result.FirstOrDefault(),
            ExtraStations = result.Count > 1 ? result.Skip(1).ToList() : null,
        };

        string Zinciri(List<string> chain) => chain.Count == 0
            ? DemoMessages.Localizer.DefaultStations : $"{string.Join(", ", chain)}{DemoMessages.Localizer.GroupDefaultSuffix}";

        return (Zinciri(own), Zinciri(result), changed);
    }

    /// <summary>
    /// Urun, porsiyon ve kanal fiyatlarini istekteki ayara gore gunceller.
    /// </summary>
    private static (string Old, string New, ProductDto Product) BulkAdjustPrices(
        ProductDto product, ProductBulkRequest request)
    {
        var newPrice = AdjustPrice(product.Price, request);
        var portions = product.Portions
            .Select(x => x with { Price = AdjustPrice(x.Price, request) })
            .ToList();
        var channels = product.ChannelPrices?
            .Select(x => x with { Price = AdjustPrice(x.Price, request) })
            .ToList();

        // When no price moves at all, equal placeholder strings are returned so ApplyBulk skips
        // the product.
        if (newPrice == product.Price
            && portions.SequenceEqual(product.Portions)
            && (channels is null || channels.SequenceEqual(product.ChannelPrices!)))
        {
            return (DemoMessages.Localizer.EmptyText, DemoMessages.Localizer.EmptyText, product);
        }

        // The reported before and after values show the portion with the lowest SortOrder, or the
        // product price when there are no portions. They are for display only. The product,
        // portions and channels are all adjusted.
        var portionBase = product.Portions.Count > 0
            ? product.Portions.OrderBy(x => x.SortOrder).First().Price
            : product.Price;
        var portionNew = AdjustPrice(portionBase, request);
        var formatted = portionNew.ToString("N2", TurkishCulture);
        return (
            portionBase.ToString("N2", TurkishCulture),
            portionNew == portionBase ? formatted + DemoMessages.Localizer.RoundingNote : formatted,
            product with
            {
                Price = newPrice,
                Portions = portions,
                ChannelPrices = channels,
            });
    }

    private List<OrganizationEntry> Environments()
    {
        // The catalog is built once and cached. Ids are random Guids, so they stay stable only for
        // the life of this instance.
        if (_environments is not null)
        {
            return _environments;
        }

        _environments = CreateDemoPromotions().Select(d => new OrganizationEntry
        {
            Id = Guid.NewGuid(),
            Definition = d,
        }).ToList();

        // The first time the promotion catalog is built, the Reporting module is added to the demo
        // license if it is missing, and listeners are notified. Later calls find it present and do
        // nothing.
        if (_license.Modules.All(m => m.Module != LicensedModule.AdvancedReports))
        {
            _license = _license with
            {
                Modules = [.. _license.Modules,
                    new LicensedModuleDto(LicensedModule.AdvancedReports, DemoMessages.Localizer.ModuleReportingUnlocked)],
            };
            // _realtime may be null; the license still changes, but no event is sent.
            _realtime?.Notify(new LicenseStatusChangedEvent(
                _license.State, _license.Message, _license.IsOperational,
                _license.IsRestricted, DateTimeOffset.Now));
        }

        return _environments;
    }

#if false // repeats CreateDemoPromotions in DemoPosApi.DemoPromotions.cs, the copy built
    private IEnumerable<PromotionDefinitionDto> Catalog()
    {
        yield return new PromotionDefinitionDto(PromotionKind.ItemDiscount, DemoMessages.Localizer.PromoHappyHour,
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Percent, RewardValue: 15, Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null,
            DaysOfWeek: [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
            StartsAtMinute: 15 * 60, EndsAtMinute: 17 * 60, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.ItemDiscount, "Uygulamada 50 TL indirim",
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Amount, RewardValue: 50, Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [], ProductIds: []),
            Channels: [OrderType.TakeAway, OrderType.Channel], MinimumSubtotal: 300m,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.BuyXGetY, "Latte'de Vanilya 1 TL",
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: Guid.Parse("00000001-0000-0000-0000-000000000102"),
            GiftSelection: GiftSelection.Cheapest, RewardKind: PromotionRewardKind.Amount, RewardValue: 1m,
            Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [Guid.Parse("00000001-0000-0000-0000-000000000002")], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.BuyXGetY, DemoMessages.Localizer.PromoBuy3Pay2,
            BuyQuantity: 3, PayQuantity: 2, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Percent, RewardValue: 0, Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [Guid.Parse("00000001-0000-0000-0000-000000000001")], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.Bundle, DemoMessages.Localizer.PromoThirtyTwoSet,
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Percent, RewardValue: 0,
            Components: [new BundleComponentDto(Guid.Parse("00000001-0000-0000-0000-000000000102"), 2),
                new BundleComponentDto(Guid.Parse("00000001-0000-0000-0000-00000000010b"), 1)],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.BasketDiscount, DemoMessages.Localizer.PromoKitchenTiers,
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Percent, RewardValue: 0, Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [Guid.Parse("00000001-0000-0000-0000-000000000003")], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null,
            Tiers: [new PromotionTierDto(3, 10), new PromotionTierDto(5, 18)]);

        yield return new PromotionDefinitionDto(PromotionKind.FreeQuantity, "100 TL ustu siparisle tatli",
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: Guid.Parse("00000001-0000-0000-0000-00000000010b"),
            GiftSelection: GiftSelection.Cheapest, RewardKind: PromotionRewardKind.Percent, RewardValue: 0,
            Components: [], Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: 100m,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.ItemDiscount, DemoMessages.Localizer.PromoSpecificProducts,
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: null, GiftSelection: GiftSelection.Cheapest,
            RewardKind: PromotionRewardKind.Percent, RewardValue: 0, Components: [],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [],
                ProductIds: [Guid.Parse("00000001-0000-0000-0000-000000000102"),
                    Guid.Parse("00000001-0000-0000-0000-000000000104")]),
            Channels: [OrderType.DineIn, OrderType.TakeAway], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);

        yield return new PromotionDefinitionDto(PromotionKind.FreeQuantity, "Tatli + Aperatif",
            BuyQuantity: 1, PayQuantity: 0, GiftProductId: Guid.Parse("00000001-0000-0000-0000-00000000010b"),
            GiftSelection: GiftSelection.Cheapest, RewardKind: PromotionRewardKind.Percent, RewardValue: 0,
            Components: [new BundleComponentDto(Guid.Parse("00000001-0000-0000-0000-000000000301"), 1)],
            Target: new PromotionTargetDto(AllProducts: false, CategoryIds: [], ProductIds: []),
            Channels: [OrderType.DineIn, OrderType.TakeAway, OrderType.Channel], MinimumSubtotal: null,
            StartsAt: null, EndsAt: null, DaysOfWeek: [], StartsAtMinute: null, EndsAtMinute: null, Tiers: []);
    }
#endif

    /// <summary>
    /// Kimligi verilen kampanya kaydini dondurur; bulunamazsa 404 hatasi atar.
    /// </summary>
    private OrganizationEntry RequiredEnvironment(Guid id)
    {
        return Environments().FirstOrDefault(d => d.Id == id)
            ?? throw Error(DemoMessages.Localizer.NotFound, DemoMessages.Localizer.PromotionNotFound, HttpStatusCode.NotFound);
    }

    private void RequirePromotionCatalog()
    {
        var actor = RequiredActor();
        // The indexer throws if the actor's role has no definition.
        var role = _roles[actor.RoleId];
        if (!role.Permissions.Contains(Permission.ManageSettings))
        {
            throw Error(DemoMessages.Localizer.Forbidden, DemoMessages.Localizer.PromotionForbidden, HttpStatusCode.Forbidden);
        }
    }

    /// <summary>
    /// Collects every rule violation and reports them together in one 422, instead of stopping at
    /// the first problem.
    /// </summary>
    private static void Validate(PromotionDefinitionDto definition)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            problems.Add(DemoMessages.Localizer.PromotionNameRequired);
        }

        if (definition.Kind is PromotionKind.ItemDiscount or PromotionKind.Bundle
            or PromotionKind.ItemDiscount)
        {
            if (definition.RewardKind == PromotionRewardKind.Percent
                && definition.RewardValue is <= 0 or > 100)
            {
                problems.Add(DemoMessages.Localizer.PromotionPercentInvalid);
            }

            if (definition.RewardKind == PromotionRewardKind.Amount && definition.RewardValue <= 0)
            {
                problems.Add(DemoMessages.Localizer.PromotionAmountInvalid);
            }
        }

        // Target is required for these kinds. Bundle, TieredDiscount and PriceOverride are not
        // checked here.
        if (definition.Kind is PromotionKind.ItemDiscount or PromotionKind.BuyXGetY
            or PromotionKind.FreeQuantity or PromotionKind.ItemDiscount)
        {
            if (!definition.Target.AllProducts && definition.Target.ProductIds.Count == 0
                && definition.Target.CategoryIds.Count == 0)
            {
                problems.Add(DemoMessages.Localizer.PromotionNeedsTarget);
            }
        }

        if (definition.Kind == PromotionKind.BuyXGetY)
        {
            // Valid pairs need 1 <= Pay < Buy and Buy >= 2, so 3/2 passes and 2/2 or 1/0 fail.
            if (definition.BuyQuantity < 2 || definition.PayQuantity < 1
                || definition.PayQuantity >= definition.BuyQuantity)
            {
                problems.Add(DemoMessages.Localizer.PromotionXyRatio);
            }
        }

        if (definition.Kind == PromotionKind.FreeQuantity)
        {
            if (definition.BuyQuantity < 1 || (definition.GiftSelection == GiftSelection.FixedProduct
                && !definition.GiftProductId.HasValue))
            {
                problems.Add(DemoMessages.Localizer.PromotionFreeGiftInvalid);
            }
        }

        // A bundle with fewer than two component lines is still valid if their quantities sum to 2
        // or more. For example, a single component with quantity 2 passes.
        if (definition.Kind == PromotionKind.Bundle && definition.Components.Count < 2)
        {
            if (definition.Components.Sum(c => c.Quantity) < 2)
            {
                problems.Add(DemoMessages.Localizer.PromotionBundleNeedsTwo);
            }
        }

        if (definition.Kind == PromotionKind.BasketDiscount && definition.Tiers.Count == 0)
        {
            problems.Add(DemoMessages.Localizer.PromotionTiersRequired);
        }

        if (definition.Channels.Count == 0)
        {
            problems.Add(DemoMessages.Localizer.PromotionChannelRequired);
        }

        if (problems.Count > 0)
        {
            throw Error(DemoMessages.Localizer.PromotionInvalid,
                DemoMessages.Localizer.PromotionInvalidDetail + string.Join(DemoMessages.Localizer.LocalizationSeparator, problems),
                HttpStatusCode.UnprocessableEntity);
        }
    }
}
