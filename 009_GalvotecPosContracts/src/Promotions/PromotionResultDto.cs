/*
 * Holds immutable records for promotion settings and for reporting applied, per-line and
 * suppressed promotions; AppliedPromotionDto carries its affected lines as a nested list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

public sealed record PromotionSettingsDto
{
    public PromotionSelectionMode Mode { get; init; } = PromotionSelectionMode.BestForCustomer;

    public bool OneProductPromotionPerLine { get; init; } = true;

    /// <summary>
    /// The attribute only takes effect where DataAnnotations validation runs; the default of 1 lies
    /// inside the range.
    /// </summary>
    [Range(0, 3)]
    public int MaxBasketPromotions { get; init; } = 1;
}

public sealed record AffectedLineDto(
    Guid LineId,
    string? ProductName,
    decimal Quantity,
    decimal Amount,
    decimal GiftQuantity);

/// <summary>
/// Record equality compares Lines by reference, so two results with equal but separate lists are
/// not equal.
/// </summary>
public sealed record AppliedPromotionDto(
    Guid PromotionId,
    string? Name,
    string? Label,
    PromotionKind Kind,
    PromotionLevel Level,
    decimal Amount,
    int Applications,
    IReadOnlyList<AffectedLineDto> Lines,
    string? CouponCode);

public sealed record LinePromotionDto(
    Guid LineId,
    Guid? PromotionId,
    string Label,
    decimal Amount,
    decimal GiftQuantity,
    bool AddedByPromotion);

public sealed record SuppressedPromotionDto(
    Guid PromotionId,
    string? Name,
    string? Reason,
    string? UserName,
    DateTimeOffset At);
