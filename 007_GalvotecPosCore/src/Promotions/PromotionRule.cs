using System.Text.Json.Serialization;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// A per-branch promotion rule. Each rule is active inside its own
/// <see cref="Schedule"/> and, optionally, limited to channels (dine-in,
/// take-away, delivery), branches and whether a coupon code is required.
/// </summary>
public sealed record PromotionRule
{
    /// <summary>The channels a new rule applies to by default.</summary>
    public static IReadOnlyList<OrderType> DefaultChannels { get; } =
        [OrderType.DineIn, OrderType.TakeAway, OrderType.Delivery];

    /// <summary>
    /// Collection properties get non-null defaults here, so a rule built in code or read from JSON
    /// with those fields missing can be enumerated without null checks.
    /// </summary>
    public PromotionRule()
    {
        Components = [];
        Tiers = [];
        Schedule = new PromotionSchedule();
        // New rules share the static DefaultChannels list rather than getting a copy. Because it
        // is read-only, a rule that needs other channels must assign a new list.
        Channels = DefaultChannels;
        // An empty BranchCodes list is the starting state, and this record does not itself say
        // whether empty means every branch or none.
        BranchCodes = [];
    }

    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>Short label printed on the receipt (falls back to <see cref="Name"/>).</summary>
    public string? ReceiptLabel { get; init; }

    /// <summary>What kind of promotion this is.</summary>
    public PromotionKind Kind { get; init; }

    /// <summary>The template variant this rule was created from.</summary>
    public PromotionTemplate Template { get; init; }

    /// <summary>
    /// New rules start active, so a rule has to be switched off explicitly.
    /// </summary>
    public bool IsActive { get; init; } = true;

    public int Priority { get; init; }

    /// <summary>
    /// Rules are stackable unless set otherwise, so by default they can combine with other
    /// promotions on the same order.
    /// </summary>
    public PromotionStacking Stacking { get; init; } = PromotionStacking.Stackable;

    /// <summary>What the rule can touch.</summary>
    public PromotionTarget Target { get; init; } = PromotionTarget.All;

    /// <summary>
    /// Percent is the default reward kind, which makes RewardValue a percentage in the 0..100 range
    /// unless RewardKind is changed.
    /// </summary>
    public PromotionRewardKind RewardKind { get; init; } = PromotionRewardKind.Percent;

    /// <summary>Percent (0..100) or a fixed amount, depending on <see cref="RewardKind"/>.</summary>
    public decimal RewardValue { get; init; }

    // ---- Bundle ----

    /// <summary>The components that make up a bundle.</summary>
    public IReadOnlyList<BundleComponent> Components { get; init; }

    // ---- Buy N Pay N ----

    public int BuyQuantity { get; init; }

    /// <summary>
    /// Together with BuyQuantity, this sets a buy-N-pay-M deal. For example, BuyQuantity 3 with
    /// PayQuantity 2 gives one unit free in every three eligible units.
    /// </summary>
    public int PayQuantity { get; init; }

    // ---- Free Product ----

    /// <summary>Which lines earn the gift.</summary>
    public PromotionTarget GiftTarget { get; init; }

    /// <summary>How many gift units the rule grants.</summary>
    public int GiftQuantity { get; init; } = 1;

    /// <summary>Which eligible line donates the gift. Defaults to
    /// <see cref="Galvotec.Pos.Core.Promotions.GiftSelection.Cheapest"/>.</summary>
    public GiftSelection GiftSelection { get; init; } = GiftSelection.Cheapest;

    /// <summary>When set, the gift is always this product.</summary>
    public Guid? GiftProductId { get; init; }

    /// <summary>When true, the gift is added to the order automatically.</summary>
    public bool AutoAddGift { get; init; } = true;

    // ---- Nth Item ----

    /// <summary>Every N-th eligible item is discounted.</summary>
    public int NthItem { get; init; } = 2;

    // ---- Basket Tiers ----

    public IReadOnlyList<BasketTier> Tiers { get; init; }

    // ---- Stacking / capping ----

    /// <summary>Maximum number of applications per order.</summary>
    public int? MaxApplicationsPerOrder { get; init; }

    /// <summary>Maximum number of uses per day.</summary>
    public int? MaxUsesPerDay { get; init; }

    /// <summary>Ceiling on the discount the rule may give one order.</summary>
    public decimal? MaxDiscountPerOrder { get; init; }

    /// <summary>Minimum order amount the rule needs.</summary>
    public decimal? MinimumOrderAmount { get; init; }

    // ---- When & where ----

    public PromotionSchedule Schedule { get; init; }

    /// <summary>The channels this rule applies to.</summary>
    public IReadOnlyList<OrderType> Channels { get; init; }

    /// <summary>Branch codes this rule applies to.</summary>
    public IReadOnlyList<string> BranchCodes { get; init; }

    public bool RequiresCoupon { get; init; }

    /// <summary>Whether the rule requires a staff member.</summary>
    public bool RequiresStaff { get; init; }

    /// <summary>Daily amount cap per staff member (null = unlimited). Requires <see cref="RequiresStaff"/>.</summary>
    public decimal? StaffDailyLimitAmount { get; init; }

    /// <summary>Daily application cap per staff member (null = unlimited). Requires <see cref="RequiresStaff"/>.</summary>
    public int? StaffDailyLimitCount { get; init; }

    /// <summary>Limit the rule to customers enrolled in the loyalty programme.</summary>
    public bool RequiresLoyaltyMember { get; init; }

    /// <summary>Whether the rule needs a customer record attached to the order.</summary>
    public bool RequiresCustomer { get; init; }

    /// <summary>Limit the rule to each customer's first recorded order.</summary>
    public bool FirstOrderOnly { get; init; }

    /// <summary>When true, the rule also discounts lines the cashier has
    /// manually discounted (default false: manual lines are left alone).</summary>
    public bool ApplyToManuallyDiscountedLines { get; init; }

    /// <summary>Whether the rule may run alongside a manual order-level discount.</summary>
    public bool AllowWithManualOrderDiscount { get; init; }

    /// <summary>
    /// Level is derived from Kind on every read, so it is kept out of JSON; serialising it would
    /// store a value that could disagree with Kind on reload. Only BasketDiscount rules work on the
    /// whole basket, and every other kind works on single lines.
    /// </summary>
    [JsonIgnore]
    public PromotionLevel Level =>
        Kind == PromotionKind.BasketDiscount
            ? PromotionLevel.Basket
            : PromotionLevel.Line;

    /// <summary>
    /// A null, empty or whitespace-only ReceiptLabel falls back to Name, so a label of "  " prints
    /// Name rather than a blank. If Name is also empty, the receipt label is empty.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(ReceiptLabel) ? Name : ReceiptLabel;
}
