/*
 * Looks up a coupon by its normalized code, loads its promotion and the business date, and reports
 * whether the coupon can be used, giving a Polish reason when it cannot.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Promotions;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    public async Task<CouponValidationDto> ValidateCouponAsync(string code, CancellationToken ct = default)
    {
        var normalized = PromotionCoupon.Normalize(code);
        // An unknown code returns early with the normalized code and no promotion data.
        var coupon = await Coupons.AsNoTracking().FirstOrDefaultAsync(x => x.Code == normalized, ct);
        if (coupon is null)
            return new CouponValidationDto(normalized, false, "Kupon nie istnieje", null, null, null);

        var promotion = await Promotions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == coupon.PromotionId, ct);
        var businessDate = await clock.GetBusinessDateAsync(db, ct);
        // The first failing check wins: a missing, archived or inactive campaign hides any coupon
        // problem, and only an exactly zero use count marks the coupon used up.
        var reason = (promotion is null || promotion.IsArchived || !promotion.IsActive)
            ? "Kampania promocyjna nie jest aktywna"
            : !coupon.IsUsableOn(businessDate)
                ? (coupon.IsActive ? "Kupon nieaktywny albo poza datą ważności" : "Kupon nieaktywny")
                : coupon.RemainingUses == 0
                    ? "Nie ma już wolnych użyć: kupon został zużyty"
                    : null;
        return new CouponValidationDto(
            coupon.Code, reason is null, reason, coupon.PromotionId, promotion?.Name, coupon.RemainingUses);
    }
}
