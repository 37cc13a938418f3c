using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Promotions;

namespace Galvotec.Pos.Server.Promotions;

/// <summary>
/// Builds the engine's <see cref="PromotionContext"/> from what the order itself holds: its active
/// lines (price with modifiers, manual discount, settled lines locked with their promotion amount),
/// channel, coupon, staff, member, customer and the promotions removed from it. Usage counts and
/// the branch are added by the callers.
/// </summary>
public static class PromotionContextBuilder
{
    public static PromotionContext ForOrder(Order order, IReadOnlyDictionary<Guid, Guid> categories, DateTimeOffset now) => new()
    {
        Now = now,
        OrderOpenedAt = order.OpenedAt,
        OrderType = order.Type,
        Lines = order.ActiveLines.Select(l => new PromotionLineInput
        {
            LineId = l.Id,
            LineNo = l.LineNo,
            ProductId = l.ProductId,
            CategoryId = categories.TryGetValue(l.ProductId, out var category) ? category : null,
            ProductName = l.ProductName,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPrice + l.ModifiersTotal,
            AddedAt = l.AddedAt,
            ManualDiscountAmount = l.ManualDiscountAmount,
            IsComplimentary = l.IsComplimentary,
            IsLocked = l.IsSettled,
            LockedPromotionAmount = l.PromotionDiscountAmount,
        }).ToList(),
        HasManualOrderDiscount = order.DiscountKind is not null,
        CouponPromotionId = order.CouponPromotionId,
        CouponCode = order.CouponCode,
        HasStaff = order.StaffDiscountUserId is not null,
        IsLoyaltyMember = order.LoyaltyMemberRef is not null,
        HasCustomer = order.CustomerId is not null,
        SuppressedPromotionIds = order.SuppressedPromotions.Select(s => s.PromotionId).ToHashSet(),
    };
}
