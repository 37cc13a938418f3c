/*
 * Builds the QR menu's discounted price list from promotion rules that depend only on product,
 * dine-in channel, branch and time. GetActivePricesAsync checks the license, opens a scope for
 * PosDbContext, loads the cached rule set, and keeps only the qualifying rules. It then loads
 * active, non-open-price products with their portions and passes them to Compute. Compute runs
 * PromotionEngine on a one-unit dine-in order per product and per portion, and keeps only real
 * price reductions. Any failure other than cancellation yields an empty map, so the menu shows
 * undiscounted prices.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.QrMenu;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;
using QrQueryable = System.Linq.IQueryable<Galvotec.Pos.Core.Menu.Product>;

namespace Galvotec.Pos.Server.Promotions;

/// <summary> QR menü için kampanyalı fiyat listesi üretir. </summary>
public sealed class PromotionsQrMenuSource : IQrMenuCampaignSource
{
    /// <summary>
    /// Label limit in characters, including the trailing ellipsis that Label adds when it cuts a
    /// label.
    /// </summary>
    public const int MaxLabelLength = 40;

    /// <summary>
    /// Shared empty result for the license-off, no-rule and failure paths.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, QrCampaignPrice> Empty = new Dictionary<Guid, QrCampaignPrice>();

    private readonly IServiceScopeFactory _scopes;
    private readonly PromotionRuleCache _cache;
    private readonly ServerLicense _license;
    private readonly ILogger<PromotionsQrMenuSource> _logger;

    public PromotionsQrMenuSource(
        IServiceScopeFactory scopes, PromotionRuleCache cache, ServerLicense license,
        IServiceProvider services, ILogger<PromotionsQrMenuSource> logger)
    {
        _scopes = scopes;
        _cache = cache;
        _license = license;
        _logger = logger;

        // The signal is optional; when registered, each cache invalidation is forwarded to its
        // Changed handler.
        var signal = services.GetService<QrMenuSignal>();
        if (signal != null) _cache.Invalidated += signal.Changed;
    }

    public async Task<IReadOnlyDictionary<Guid, QrCampaignPrice>> GetActivePricesAsync(
        DateTimeOffset now, CancellationToken ct)
    {
        // Without the Promotions module no discounts are published at all.
        if (!_license.Has(LicenseModule.Promotions)) return Empty;

        try
        {
            // A new scope per call gives its own PosDbContext, which is disposed when the method
            // returns.
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            var set = await _cache.GetAsync(db, ct);

            // Rules are filtered here first so the product query is skipped when nothing
            // qualifies.
            var rules = EligibleRules(set.Rules, set.BranchCode, now);
            if (rules.Count == 0) return Empty;

            QrQueryable q = db.Products.AsNoTracking()
                .Where(p => p.IsActive && !p.IsOpenPrice);

            // Only the columns that pricing needs are projected, including portions, and read in
            // one query.
            var projected = await q
                .Select(p => new
                {
                    p.Id,
                    p.CategoryId,
                    p.Price,
                    p.IsOpenPrice,
                    Portions = p.Portions.Select(y => new { y.Id, y.Price, y.SortOrder }).ToList()
                })
                .ToListAsync(ct);

            // Sorting portions by SortOrder and then Id gives a stable order, so the fallback
            // label in Compute is picked the same way every time.
            var products = projected.Select(r => new QrPricedProduct(
                    r.Id, r.CategoryId, r.Price, r.IsOpenPrice,
                    r.Portions
                        .OrderBy(x => x.SortOrder).ThenBy(x => x.Id)
                        .Select(x => new QrPricedPortion(x.Id, x.Price))
                        .ToList()))
                .ToList();

            return Compute(rules, set.Options, set.BranchCode, products, now);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Kampanya fiyat listesi olusturulamadi; indirimsiz QR menu yayinlaniyor.");
            return Empty;
        }
    }

    /// <summary>
    /// Kural kosulsuz bir satir fiyati kampanyasiysa (kupon, personel, musteri, sepet esigi
    /// ve kullanim siniri yok), masada servis kanalini ve subeyi kapsiyorsa ve o an aktifse true.
    /// </summary>
    public static bool IsUnconditionalPriceRule(PromotionRule r, string? branchCode, DateTimeOffset now)
    {
        // Any condition the menu cannot know at display time (who orders, basket total, usage
        // counts) disqualifies the rule, as does a channel list without DineIn.
        if (!r.IsActive
            || r.Kind != PromotionKind.ItemDiscount
            || r.RequiresCoupon || r.RequiresStaff || r.RequiresLoyaltyMember || r.RequiresCustomer || r.FirstOrderOnly
            || r.MinimumOrderAmount is > 0m      // sepet esigi — istemci tutari bilmez
            || r.MaxUsesPerDay.HasValue
            || r.MaxApplicationsPerOrder.HasValue
            || r.MaxDiscountPerOrder.HasValue
            || !r.Channels.Contains(OrderType.DineIn))
        {
            return false;
        }

        // An empty branch list means every branch; otherwise the branch code must match
        // case-insensitively, and a null branch code never matches.
        if (r.BranchCodes.Count > 0
            && (branchCode == null || !r.BranchCodes.Contains(branchCode, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The schedule is checked against the offset's own clock time, and a rule with any
        // validation error is dropped.
        return r.Schedule.IsActiveAt(now.DateTime)
            && PromotionRuleValidator.Validate(r).Count == 0;
    }

    public static IReadOnlyList<PromotionRule> EligibleRules(
        IEnumerable<PromotionRule> rules, string? branchCode, DateTimeOffset now) =>
        rules.Where(r => IsUnconditionalPriceRule(r, branchCode, now)).ToList();

    public static IReadOnlyDictionary<Guid, QrCampaignPrice> Compute(
        IReadOnlyList<PromotionRule> rules,
        PromotionEngineOptions options,
        string? branchCode,
        IEnumerable<QrPricedProduct> products,
        DateTimeOffset now)
    {
        // Filtering again lets Compute be called directly with an unfiltered rule list.
        var eligible = EligibleRules(rules, branchCode, now);
        var map = new Dictionary<Guid, QrCampaignPrice>();
        if (eligible.Count == 0) return map;

        foreach (var p in products)
        {
            if (p.IsOpenPrice) continue; // ACIK FIYAT urunde kampanya yok.

            // Only rules whose target matches this product's id or category are evaluated for it.
            var mine = eligible.Where(r => r.Target.Matches(p.Id, p.CategoryId)).ToList();
            if (mine.Count == 0) continue;

            var main = ComputeFor(mine, options, branchCode, p, p.Price, now);

            Dictionary<Guid, decimal>? portions = null;
            string? label = null;
            foreach (var b in p.Portions)
            {
                var r = ComputeFor(mine, options, branchCode, p, b.Price, now);
                if (r is null) continue;
                (portions ??= []) [b.Id] = r.Value.Price;
                // When the base price gets no discount, the label of the first discounted portion
                // is shown.
                label ??= r.Value.Label;
            }

            // A product appears only if its base price or at least one portion is reduced;
            // otherwise the base price is kept.
            if (main != null || portions != null)
            {
                map[p.Id] = new QrCampaignPrice(
                    main?.Price ?? p.Price,
                    Label(main?.Label ?? label),
                    null,
                    portions);
            }
        }

        return map;
    }

    private static (decimal Price, string? Label)? ComputeFor(
        IReadOnlyList<PromotionRule> rules, PromotionEngineOptions options,
        string? branchCode, QrPricedProduct product, decimal basePrice, DateTimeOffset now)
    {
        // Zero or negative prices are never discounted.
        if (basePrice <= 0) return null;

        // A single dine-in line with quantity 1 opened now makes the engine's result the per-unit
        // discount.
        var ctx = new PromotionContext
        {
            Now = now,
            OrderOpenedAt = now,
            OrderType = OrderType.DineIn,
            BranchCode = branchCode,
            Lines = new[]
            {
                new PromotionLineInput
                {
                    LineId = product.Id,
                    LineNo = 1,
                    ProductId = product.Id,
                    CategoryId = product.CategoryId,
                    Quantity = 1m,
                    UnitPrice = basePrice,
                    AddedAt = now
                }
            }
        };

        var line = PromotionEngine.Evaluate(rules, ctx, options).Lines.FirstOrDefault();

        // Hediye urunlu sonuc indirimli fiyat olarak basilmaz.
        if (line is null || line.Amount <= 0m || line.GiftQuantity > 0m) return null;

        // Example: base 100 and discount 12.345 give 87.655, which rounds away from zero to 87.66.
        var reduced = Math.Round(basePrice - line.Amount, 2, MidpointRounding.AwayFromZero);
        // Results that are not lower than the base price, or that fall below zero, are discarded.
        if (reduced >= basePrice || reduced < 0m) return null;

        return (reduced, line.Label);
    }

    private static string? Label(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();
        // Example: a 50-character label becomes its first 39 characters, trailing spaces trimmed,
        // plus "…", at most 40 in all.
        return t.Length <= MaxLabelLength ? t : t[..39].TrimEnd() + "…";
    }
}
