/*
 * Builds the promotion summary for an order, duplicates a promotion, and exports a promotion's
 * coupons as a CSV file. The order summary combines promotion results already stored on the order
 * with a fresh run of the rule engine, which happens only while the order can still change.
 * Copying writes the new promotion and then clears the cached rule set, so later evaluations load
 * the copy as well.
 */
using System.Globalization;
using System.Text;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Promosyon yönetimi servisi.
/// </summary>
public sealed partial class PromotionService
{
    /// <summary>Siparişin promosyon özetini üretir; düzenlenebilir siparişlerde hediye önerileri ve ipuçları hesaplanır.</summary>
    public async Task<OrderPromotionsDto> BuildOrderPromotionsAsync(Order order, bool includeOrder, CancellationToken ct = default)
    {
        // Keyed by line id over all lines, including inactive ones, so that applied promotions
        // pointing at removed lines still resolve a name; a non-empty portion name is appended to
        // the product name.
        var lineNames = order.Lines.ToDictionary(
            l => l.Id,
            l => l.PortionName is { Length: > 0 } portion
                ? string.Concat(l.ProductName, "PORTION_SEPARATOR", portion)
                : l.ProductName);

        var applied = order.AppliedPromotions
            .Select(a => PromotionMapping.ToDto(a, lineNames.GetValueOrDefault))
            .ToList();

        // Keeps only active lines that carry a promotion effect (a discount, a gift quantity, or
        // being added by a promotion), ordered by line number.
        var lines = order.ActiveLines
            .Where(l => l.PromotionDiscountAmount > 0m || l.PromotionGiftQuantity > 0m || l.AddedByPromotion)
            .OrderBy(l => l.LineNo)
            .Select(l => new LinePromotionDto(l.Id, l.PromotionId, l.PromotionLabel,
                l.PromotionDiscountAmount, l.PromotionGiftQuantity, l.AddedByPromotion))
            .ToList();

        var suppressed = order.SuppressedPromotions
            .Select(s => new SuppressedPromotionDto(s.PromotionId, s.Name, s.Reason, s.UserName, s.At))
            .ToList();

        // Gifts and hints stay empty unless the live evaluation below runs.
        IReadOnlyList<GiftSuggestionDto> gifts = Array.Empty<GiftSuggestionDto>();
        IReadOnlyList<PromotionHintDto> hints = Array.Empty<PromotionHintDto>();

        var license = services.GetRequiredService<ServerLicense>();
        // Live evaluation needs an editable, unfrozen order and a licence for the promotions
        // module; otherwise the summary reports only stored results.
        if (order.IsEditable && !order.PromotionsFrozen && license.Has(LicenseModule.Promotions))
        {
            var ruleSet = await cache.GetAsync(db, ct);
            // With no rules loaded, the context build and engine call are skipped entirely.
            if (ruleSet.Rules.Count > 0)
            {
                var context = await PromotionSaveHook.BuildContextAsync(db, cache, ruleSet, order, clock.Now, ct);
                // The evaluation here only feeds hints and gift suggestions; the stored discount
                // amounts read further down are not changed by it.
                var evaluation = PromotionEngine.Evaluate(ruleSet.Rules, context, ruleSet.Options);
                hints = evaluation.Hints.Select(h => PromotionMapping.ToDto(h)).ToList();

                var productIds = evaluation.GiftSuggestions.Select(g => g.ProductId).ToList();
                // Names for all suggested gift products come from one query; a product not found
                // is simply absent from the dictionary passed to the mapping.
                var names = await db.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
                gifts = evaluation.GiftSuggestions.Select(g => PromotionMapping.ToDto(g, names)).ToList();
            }
        }

        // The total is line discounts plus the basket-level discount, e.g. line discounts of 5 and
        // 3 with a basket discount of 2 give a total of 10, with 8 from lines and 2 from the
        // basket.
        var lineDiscount = order.ActiveLines.Sum(l => l.PromotionDiscountAmount);
        return new OrderPromotionsDto(order.Id, order.OrderNo, order.PromotionsFrozen, order.PromotionsFrozenAt,
            order.PromotionsEvaluatedAt, lineDiscount + order.PromotionDiscountAmount, lineDiscount,
            order.PromotionDiscountAmount, order.PromotionBasketLabel, applied, lines, suppressed,
            order.CouponCode, order.StaffDiscountUserId, order.StaffDiscountUserName, order.LoyaltyMemberRef,
            gifts, hints, includeOrder ? Mapping.ToDto(order) : null);
    }

    /// <summary>Mevcut bir promosyonun kopyasını oluşturur.</summary>
    public async Task<PromotionDto> CopyAsync(Guid id, CancellationToken ct = default)
    {
        // The operation context is created first because the copy is built from it.
        var op = await contexts.CreateAsync("PROMOTION_DUPLICATE_OPERATION", false, ct);
        var source = await Promotions.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new NotFoundException("voids.error.not_found", id);
        var copy = source.Copy(op);
        Promotions.Add(copy);
        await db.SaveChangesAsync(ct);
        // Runs after the save so the next evaluation reloads rules that include the copy.
        cache.Invalidate();
        return await ToDtoAsync(copy, ct);
    }

    /// <summary>Kuponları CSV olarak dışarı aktarır — UTF-8 BOM, `;` ayraçlı.</summary>
    public async Task<(string FileName, byte[] Content)> CouponsCsvAsync(Guid promotionId, CancellationToken ct = default)
    {
        var promo = await Promotions.AsNoTracking().FirstOrDefaultAsync(p => p.Id == promotionId, ct)
            ?? throw new NotFoundException("voids.error.not_found", promotionId);
        var coupons = await ListCouponsAsync(promotionId, ct);
        var sb = new StringBuilder();
        sb.AppendLine("Kod;Kullanım limiti;Kullanılan;Kalan;Geçerlilik başlangıcı;Geçerlilik bitişi;Aktif;Parti");
        foreach (var c in coupons)
        {
            // A missing use limit prints as ∞, other missing values as an em dash; numbers use
            // invariant culture and dates use dd.MM.yyyy.
            sb.Append(c.Code).Append(';')
                .Append(c.MaxUses?.ToString(CultureInfo.InvariantCulture) ?? "∞").Append(';')
                .Append(c.UsedCount.ToString(CultureInfo.InvariantCulture)).Append(';')
                .Append(c.RemainingUses?.ToString(CultureInfo.InvariantCulture) ?? "—").Append(';')
                .Append(c.ValidFrom?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—").Append(';')
                .Append(c.ValidTo?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—").Append(';')
                .Append(c.IsActive ? "Evet" : "Hayır").Append(';')
                .AppendLine(Csv(c.BatchLabel));
        }

        // The UTF-8 byte order mark is prepended so that readers checking for it detect the
        // encoding.
        var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        // Each character that is not a letter or digit becomes a dash and outer dashes are
        // trimmed, so "Yaz %20" gives "Yaz--20"; a name made only of symbols becomes empty and
        // falls back to "promosyon".
        var safeName = new string(promo.Name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return ($"kuponlar_{(safeName.Length == 0 ? "promosyon" : safeName)}.csv", bytes);
    }
}
