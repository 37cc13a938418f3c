/*
 * Handles coupon creation for a promotion, plus reads of a single promotion and the engine's
 * settings. Coupon generation checks the caller's permission, loads the promotion, then either
 * takes the caller's codes or generates random ones under a prefix. It rejects the whole request
 * if any code already exists, and only then saves every coupon together.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.MultiBranch;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// POS kampanya motoru servisi.
/// </summary>
public sealed partial class PromotionService
{
    #region CouponService

    /// <summary>
    /// Verilen kupon kodlarıyla veya rastgele üretilen kuponları promosyona ekler.
    /// </summary>
    public async Task<IReadOnlyList<CouponDto>> GenerateCouponsAsync(
        Guid promotionId, GenerateCouponsRequest request, CancellationToken ct = default)
    {
        // The context is opened for the promotion-management permission key and then required to
        // hold ManageCampaigns. The same context is passed into each coupon's constructor.
        var ctx = await contexts.CreateAsync(PermissionKeys.PromotionsManage, ct: ct);
        ctx.Require(Permission.ManageCampaigns);

        // Archived promotions are treated as not found here, so no coupons can be added to them.
        var promotion = await Promotions.AsNoTracking()
                            .FirstOrDefaultAsync(p => p.Id == promotionId && !p.IsArchived, ct)
                        ?? throw new NotFoundException(Messages.Get("Promotion"), promotionId);

        List<string> codes;

        // A non-empty code list takes precedence. In that case Count, Prefix and Length are
        // ignored. A null or empty list falls through to random generation.
        if (request.Codes is { Count: > 0 })
        {
            // Codes are normalized before Distinct, so codes that differ only in what Normalize
            // changes collapse into one entry without an error.
            codes = request.Codes.Select(PromotionCoupon.Normalize).Distinct().ToList();
            // Only the first invalid code is reported.
            var invalid = codes.FirstOrDefault(c => !PromotionCoupon.IsValidCode(c));
            if (invalid is not null)
                throw new DomainException(Messages.Get("CouponCodeInvalid"), invalid);

            // Zaten var mı?
            var existing = await Coupons.AsNoTracking()
                .Where(c => codes.Contains(c.Code))
                .Select(c => c.Code)
                .ToListAsync(ct);
            // Every conflicting code is listed in the error, and nothing is saved.
            if (existing.Count > 0)
                throw new DomainException(
                    Messages.Get("CouponCodeInvalid"), string.Join(", ", existing) + Messages.Get("CouponCodeDuplicateSuffix"));
        }
        else
        {
            var normalizedPrefix = PromotionCoupon.Normalize(request.Prefix);
            // With an empty prefix no lookup runs, so the generator gets no existing codes to
            // avoid. Clashes are then caught only by the check below.
            var existing = normalizedPrefix.Length == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : (await Coupons.AsNoTracking()
                    .Where(c => c.Code.StartsWith(normalizedPrefix))
                    .Select(c => c.Code)
                    .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

            codes = CouponCodeGenerator.Generate(
                request.Count, normalizedPrefix, request.Length, existing).ToList();

            // Any generated code already stored fails the whole batch instead of being
            // regenerated.
            var collides = await Coupons.AsNoTracking()
                .Where(c => codes.Contains(c.Code))
                .AnyAsync(ct);
            if (collides)
                throw new DomainException(Messages.Get("CouponCodeRandomDuplicate"));
        }

        // All coupons in the batch share the same use limit, validity window and batch label.
        var entities = codes.Select(code => new PromotionCoupon(
            promotionId, code, request.MaxUses, request.ValidFrom, request.ValidTo, request.BatchLabel, ctx)).ToList();

        Coupons.AddRange(entities);
        await db.SaveChangesAsync(ct);

        return entities.Select(ToCouponDto).ToList();
    }
    #endregion

    #region PromotionService

    /// <summary>Tek bir kampanyayı döner.</summary>
    public async Task<PromotionDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        // Unlike coupon generation, this lookup also returns archived promotions.
        var promotion = await Promotions.AsNoTracking()
                            .FirstOrDefaultAsync(p => p.Id == id, ct)
                        ?? throw new NotFoundException(Messages.Get("Promotion"), id);

        return await ToDtoAsync(promotion, ct);
    }

    /// <summary>Motorun okuduğu güvenlik ayarlarını döner.</summary>
    public async Task<PromotionSettingsDto> GetSettingsAsync(CancellationToken ct = default)
    {
        var options = await PromotionRuleCache.ReadOptionsAsync(db, ct);

        return new PromotionSettingsDto
                   {
                       Mode = options.Mode,
                       OneProductPromotionPerLine = options.OneProductPromotionPerLine,
                       MaxBasketPromotions = options.MaxBasketPromotions
                   };
    }
    #endregion
}
