/*
 * Immutable data contracts report an order's promotion outcome and accept a coupon code.
 * OrderPromotionsDto gathers discount totals, applied, per-line and suppressed promotions, gift
 * suggestions and hints, and may embed the full order, which defaults to null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>Sipariş şeffaflık ekranı — ana + tüm promosyonlar, isim + tutar.</summary>
public sealed record OrderPromotionsDto(
    Guid OrderId,
    int OrderNo,
    bool Frozen,
    DateTimeOffset? FrozenAt,
    DateTimeOffset? EvaluatedAt,
    decimal TotalDiscount,
    decimal LineDiscount,
    decimal BasketDiscount,
    string? BasketLabel,
    IReadOnlyList<AppliedPromotionDto> Applied,
    IReadOnlyList<LinePromotionDto> Lines,
    IReadOnlyList<SuppressedPromotionDto> Suppressed,
    string? CouponCode,
    Guid? StaffUserId,
    string? StaffUserName,
    string? LoyaltyMemberRef,
    IReadOnlyList<GiftSuggestionDto> GiftSuggestions,
    IReadOnlyList<PromotionHintDto> Hints,
    OrderDto? Order = null);

/// <summary>
/// Links the promotion that offers a product to that product and its quantity, with display names
/// alongside the ids.
/// </summary>
public sealed record GiftSuggestionDto(
    Guid PromotionId,
    string PromotionName,
    Guid ProductId,
    string ProductName,
    int Quantity);

/// <summary>
/// MissingAmount is nullable, so a hint can carry only a message.
/// </summary>
public sealed record PromotionHintDto(
    Guid PromotionId,
    string Name,
    string Message,
    decimal? MissingAmount);

/// <summary>Kupon / eşleme kodu — sipariş başına en fazla bir kod.</summary>
public sealed record OrderCouponRequest
{
    /// <summary>
    /// Data-annotation validation requires 4 to 32 characters, and the empty default fails
    /// Required.
    /// </summary>
    [Required]
    [StringLength(32, MinimumLength = 4)]
    public string Code { get; init; } = string.Empty;
}
