/*
 * Immutable positional records that carry an order's lines, with their prices, modifiers,
 * discount, status and void details.
 */
namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Value equality compares all four fields, so two entries with the same modifier, name, kind and
/// delta are equal.
/// </summary>
public sealed record OrderLineModifierDto(
    Guid ModifierId,
    string Name,
    ModifierKind Kind,
    decimal PriceDelta);

/// <summary>
/// Record equality compares Modifiers by list reference, not by contents. TimeCharge is the only
/// optional parameter and is null when omitted.
/// </summary>
public sealed record OrderLineDto(
    Guid Id,
    int LineNo,
    Guid ProductId,
    string ProductName,
    Guid? PortionId,
    string? PortionName,
    decimal UnitPrice,
    decimal Quantity,
    decimal TaxRatePercent,
    IReadOnlyList<OrderLineModifierDto> Modifiers,
    string? Note,
    int? GuestNo,
    string? KitchenStation,
    LineStatus Status,
    bool IsComplimentary,
    string? CompReason,
    DiscountDto Discount,
    decimal GrossAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    bool IsSettled,
    string AddedByName,
    DateTimeOffset AddedAt,
    DateTimeOffset? SentAt,
    string? VoidReason,
    string? VoidedByName,
    DateTimeOffset? VoidedAt,
    TimeChargeDto? TimeCharge = null);
