/*
 * Records one use of a coupon on one order. At construction it copies the coupon's id, promotion
 * id and code, so the row holds these values itself. A redemption starts Reserved and moves once
 * to Confirmed or Released, and repeated calls do nothing.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Bir kupon kodunun bir siparişte kullanıldığını gösteren satır; önce
/// rezerve edilir, sonra onaylanır ya da bırakılır.
/// </summary>
public sealed class PromotionCouponRedemption : Common.Entity
{
    // EF Core varlık oluşturma için.
    private PromotionCouponRedemption()
    {
        Code = string.Empty;
    }

    public PromotionCouponRedemption(PromotionCoupon coupon, Guid orderId, int orderNo, DateOnly businessDate, DateTimeOffset now)
    {
        CouponId = coupon.Id;
        PromotionId = coupon.PromotionId;
        Code = coupon.Code;
        OrderId = orderId;
        OrderNo = orderNo;
        BusinessDate = businessDate;
        Status = CouponRedemptionStatus.Reserved;
        ReservedAt = now;
    }

    public Guid CouponId { get; private set; }

    /// <summary>CouponId'den türetilebilir; sorgularda join'i atlamak için denormalize ayna.</summary>
    public Guid PromotionId { get; private set; }
    public string Code { get; private set; }
    public Guid OrderId { get; private set; }
    public int OrderNo { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public CouponRedemptionStatus Status { get; private set; }
    public DateTimeOffset ReservedAt { get; private set; }
    public DateTimeOffset? ConfirmedAt { get; private set; }
    public DateTimeOffset? ReleasedAt { get; private set; }

    public void Confirm(DateTimeOffset now)
    {
        // Only a Reserved row can be confirmed; confirming a Released or already Confirmed row
        // does nothing.
        if (Status != CouponRedemptionStatus.Reserved)
        {
            return;
        }

        Status = CouponRedemptionStatus.Confirmed;
        ConfirmedAt = now;
    }

    public void Release(DateTimeOffset now)
    {
        // Release works from Reserved or Confirmed; releasing a confirmed row keeps its
        // ConfirmedAt, and a second release keeps the first ReleasedAt.
        if (Status == CouponRedemptionStatus.Released)
        {
            return;
        }

        Status = CouponRedemptionStatus.Released;
        ReleasedAt = now;
    }
}
