using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Serialized by member name rather than number, so renaming a member breaks the wire format while
/// reordering members does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PromotionKind>))]
public enum PromotionKind
{
    ItemDiscount,
    BasketDiscount,
    FreeQuantity,
    CashReward
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionLevel>))]
public enum PromotionLevel
{
    Item,
    Basket
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionSelectionMode>))]
public enum PromotionSelectionMode
{
    BestForCustomer,
    BestForMerchant
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionCondition>))]
public enum PromotionCondition
{
    Always,
    CashierContainsCode,
    CashierDoesNotContainCode,
    CouponCodeExists,
    CouponCodeNotExists,
    /// <summary>
    /// Member names are sent as JSON strings, so each name must match the other side exactly,
    /// including this one.
    /// </summary>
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
    /// <summary>
    /// Values travel by name, so a till and server on different enum versions fail on unknown
    /// names.
    /// </summary>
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
