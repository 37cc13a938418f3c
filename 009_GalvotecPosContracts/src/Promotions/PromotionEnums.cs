/*
 * Declares the promotion vocabulary enums, each tagged with JsonStringEnumConverter so
 * System.Text.Json writes and reads them by member name rather than by number.
 */
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Members start at 1, so default(PromotionKind), the value 0, names no member and is what any
/// unset field of this type holds.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PromotionKind>))]
public enum PromotionKind
{
    ItemDiscount = 1,
    Bundle = 2,
    BuyXPayY = 3,
    BuyXGetY = 4,
    NthItemDiscount = 5,
    BasketDiscount = 6,
    FreeQuantity = 7,
    CashReward = 8
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionLevel>))]
public enum PromotionLevel
{
    /// <summary>
    /// Item shares the value 1 with Line, so both names parse to the same value and no comparison
    /// can tell them apart.
    /// </summary>
    Line = 1,
    Basket = 2,
    /// <summary>The item (line) level under its other name.</summary>
    Item = Line
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionSelectionMode>))]
public enum PromotionSelectionMode
{
    BestForCustomer = 1,
    PriorityOrder = 2,
    BestForMerchant = 3
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionCondition>))]
public enum PromotionCondition
{
    /// <summary>
    /// Members without explicit values start at 0, so Always is the default value of this enum and
    /// of any unset field of this type.
    /// </summary>
    Always,
    CashierContainsCode,
    CashierDoesNotContainCode,
    CouponCodeExists,
    CouponCodeNotExists,
    SubiektRestriction,
    CapExceeded,
    SubItemStillApplies,
    MandatoryAddOnMet,
    LocationMatches
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionSubiektRestriction>))]
public enum PromotionSubiektRestriction
{
    Any,
    RestrictOthers,
    ConsiderOnly
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionSubItemDelete>))]
public enum PromotionSubItemDelete
{
    Never,
    Always,
    NotExecuted
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionStatementScope>))]
public enum PromotionStatementScope
{
    Unconditional,
    ConditionMet,
    ConditionNotMet,
    SubItemNotExecuted
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionPointsUnits>))]
public enum PromotionPointsUnits
{
    CashCurrency,
    Points
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionCalculationsFormat>))]
public enum PromotionCalculationsFormat
{
    Detailed,
    Summary
}
