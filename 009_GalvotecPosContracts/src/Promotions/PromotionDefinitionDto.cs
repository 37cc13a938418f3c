/*
 * Holds one promotion definition as an immutable record whose init-only properties all have
 * defaults, so an object initializer sets only what differs. Data-annotation attributes bound each
 * value, but they take effect only when a validator such as Validator.TryValidateObject checks the
 * object.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

public sealed record PromotionDefinitionDto
{
    /// <summary>
    /// Required rejects null and, by default, empty or whitespace strings; StringLength then caps
    /// the name at 80 characters.
    /// </summary>
    [Required, StringLength(80, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// A null label passes, because StringLength checks only non-null values.
    /// </summary>
    [StringLength(40)] public string? ReceiptLabel { get; init; }

    public PromotionKind Kind { get; init; } = PromotionKind.ItemDiscount;
    public PromotionTemplate Template { get; init; } = PromotionTemplate.ProductDiscount;
    public bool IsActive { get; init; } = true;

    [Range(-1000, 1000)] public int Priority { get; init; }
    public PromotionStacking Stacking { get; init; } = PromotionStacking.Stackable;

    /// <summary>
    /// By default the target covers all products; Required checks only that the reference is not
    /// null, not the nested fields.
    /// </summary>
    [Required] public PromotionTargetDto Target { get; init; } = new() { AllProducts = true };

    public PromotionRewardKind RewardKind { get; init; } = PromotionRewardKind.Percent;

    [Range(0, 10_000_000)]
    public decimal RewardValue { get; init; }

    /// <summary>
    /// MaxLength on a list limits its element count, here to 10 components.
    /// </summary>
    [MaxLength(10)] public List<BundleComponentDto> Components { get; init; } = new();

    [Range(0, 50)] public int BuyQuantity { get; init; }
    [Range(0, 50)] public int PayQuantity { get; init; }
    public PromotionTargetDto? GiftTarget { get; init; }

    [Range(1, 10)] public int GiftQuantity { get; init; } = 1;
    public GiftSelection GiftSelection { get; init; } = GiftSelection.Cheapest;
    public Guid? GiftProductId { get; init; }
    public bool AutoAddGift { get; init; } = true;

    [Range(2, 20)] public int NthItem { get; init; } = 2;
    [MaxLength(10)] public List<BasketTierDto> Tiers { get; init; } = new();

    // Stacking / usage caps
    [Range(1, 1000)] public int? MaxApplicationsPerOrder { get; init; }
    /// <summary>
    /// On these nullable caps a null value passes validation, and only a set value must fall within
    /// its range.
    /// </summary>
    [Range(1, 1_000_000)] public int? MaxUsesPerDay { get; init; }
    [Range(0.01, 10_000_000)] public decimal? MaxDiscountPerOrder { get; init; }
    [Range(0, 10_000_000)] public decimal? MinimumOrderAmount { get; init; }

    [Required] public PromotionScheduleDto Schedule { get; init; } = new();

    /// <summary>
    /// The default list holds three order types, and MaxLength allows four entries without
    /// rejecting duplicates.
    /// </summary>
    [MaxLength(4)]
    public List<OrderType> Channels { get; init; } = new()
    {
        OrderType.DineIn, OrderType.TakeAway, OrderType.Delivery
    };

    [MaxLength(100)] public List<string> BranchCodes { get; init; } = new();

    public bool RequiresCoupon { get; init; }
    public bool RequiresStaff { get; init; }

    [Range(0.01, 1_000_000)] public decimal? StaffDailyLimitAmount { get; init; }
    [Range(1, 100)] public int? StaffDailyLimitCount { get; init; }

    public bool RequiresLoyaltyMember { get; init; }
    public bool RequiresCustomer { get; init; }
    public bool FirstOrderOnly { get; init; }

    public bool ApplyToManuallyDiscountedLines { get; init; }

    /// Kampanya bir manuel sipariş indirimiyle birleşebilir mi (varsayılan reddet).
    public bool AllowWithManualOrderDiscount { get; init; } = false;
}
