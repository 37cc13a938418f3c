namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>Promotion endpoint paths. Base = "/api/v1/promotions".</summary>
public static class PromotionRoutes
{
    /// <summary>
    /// Every promotion-scoped path is built from Base, so changing it moves them all. The
    /// order-scoped templates below are spelled out in full and do not follow it.
    /// </summary>
    public const string Base = "/api/v1/promotions";
    public const string Templates = Base + "/templates";
    public const string Settings = Base + "/settings";

    /// <summary>POST a <c>PromotionPreviewRequest</c>; returns the evaluated basket.</summary>
    public const string Preview = Base + "/preview";

    /// <summary>GET a <c>PromotionReport</c> for a window (query: fromUtc, toUtc).</summary>
    public const string Report = Base + "/report";

    /// <summary>POST a coupon code to check it (does NOT reserve).</summary>
    public const string CouponValidate = Base + "/coupons/validate";

    /// <summary>GET the last central signed package (catalogue mirror).</summary>
    public const string CentralPackage = Base + "/central-package";

    /// <summary>
    /// {0} is filled with the promotion id, for example via string.Format(ItemTemplate, 42) giving
    /// "/api/v1/promotions/42". The literal segments under Base must stay distinct from the id.
    /// </summary>
    public const string ItemTemplate = Base + "/{0}"; // promotion id
    public const string ActivateTemplate = Base + "/{0}/activate";
    public const string DeactivateTemplate = Base + "/{0}/deactivate";

    /// <summary>POST to duplicate a promotion for a multi-branch rollout.</summary>
    public const string CopyTemplate = Base + "/{0}/copy";

    /// <summary>GET the coupons generated for a promotion ({0} = promotion id).</summary>
    public const string CouponsTemplate = Base + "/{0}/coupons";

    /// <summary>POST to bulk-generate coupons for a promotion.</summary>
    public const string CouponsGenerateTemplate = Base + "/{0}/coupons/generate";

    /// <summary>GET a CSV export of a promotion's coupons.</summary>
    public const string CouponsCsvTemplate = Base + "/{0}/coupons/csv";

    // -- sale (order) evaluation --

    /// <summary>GET the evaluated basket + applied promotions for an order.</summary>
    public const string OrderTemplate = "/api/v1/orders/{0}/promotions";

    /// <summary>POST to apply a coupon code to an order.</summary>
    public const string OrderCouponTemplate = "/api/v1/orders/{0}/promotions/coupon";

    /// <summary>POST to remove an applied promotion from the order ({0} = order id, {1} = applied-promotion id).</summary>
    public const string OrderRemoveTemplate = "/api/v1/orders/{0}/promotions/{1}/remove";

    /// <summary>POST to restore a removed promotion on the order ({0} = order id, {1} = applied-promotion id).</summary>
    public const string OrderRestoreTemplate = "/api/v1/orders/{0}/promotions/{1}/restore";

    /// <summary>POST to flag an order as a staff meal (auto-apply staff promo).</summary>
    public const string OrderStaffTemplate = "/api/v1/orders/{0}/promotions/staff";

    /// <summary>POST to apply a member discount ({0} = order id).</summary>
    public const string OrderMemberTemplate = "/api/v1/orders/{0}/promotions/member";

    /// <summary>POST to re-evaluate the order through the engine.</summary>
    public const string OrderRecalculateTemplate = "/api/v1/orders/{0}/promotions/recalculate";
}

/// <summary>
/// These enums carry no string converter, so they travel as numbers and existing values must keep
/// their numbers. The gap at 9 must not be reused for a different meaning.
/// </summary>
public enum PromotionTemplate
{
    HappyHour = 1,
    ProductDiscount = 2,
    Bundle = 3,
    BuyXPayY = 4,
    Gift = 5,
    NthItem = 6,
    BasketThreshold = 7,
    Coupon = 8,

    /// <summary>Çalışan indirimi — auto-applied when the order's staff flag is set.</summary>
    StaffDiscount = 10,

    /// <summary>Üye / kulüp indirimi — auto-applied when a member is attached.</summary>
    MemberDiscount = 11,

    /// <summary>Belirli müşteri indirimi — applied by picking a specific customer.</summary>
    CustomerDiscount = 12,

    // Templates the till's promotion screen names beside the ones above.
    PurchaseReward = 13,
    TimedProductPrice = 14,
    LadderDiscount = 15,
    ModifierDiscount = 16,
    CheckRefund = 17,
    KioskOnly = 18,
    TouriXicMobilePayment = 19,
    ReOrClosedCheckDelete = 20
}

#if false // repeats PromotionKind in PromotionEnums.cs, the copy built
public enum PromotionKind
{
    ItemDiscount = 1,
    Bundle = 2,
    BuyXPayY = 3,
    BuyXGetY = 4,
    NthItemDiscount = 5,
    BasketDiscount = 6
}
#endif

public enum PromotionSource
{
    Local = 1,
    Central = 2
}

#if false // repeats PromotionLevel in PromotionEnums.cs, the copy built
public enum PromotionLevel
{
    Line = 1,
    Basket = 2
}
#endif

public enum PromotionRewardKind
{
    Percent = 1,
    Amount = 2,
    FixedPrice = 3
}

public enum PromotionStacking
{
    Stackable = 1,
    Exclusive = 2
}

#if false // repeats PromotionSelectionMode in PromotionEnums.cs, the copy built
public enum PromotionSelectionMode
{
    BestForCustomer = 1,
    PriorityOrder = 2
}
#endif

/// <summary>
/// A redemption is first Reserved and then either Confirmed or Released. Coupon validation does not
/// create a reservation.
/// </summary>
public enum CouponRedemptionStatus
{
    Reserved = 1,
    Confirmed = 2,
    Released = 3
}

public enum GiftSelection
{
    Cheapest = 1,
    FixedProduct = 2
}
