/*
 * Declares immutable data records for promotion reporting: coupon validation results,
 * per-promotion report rows that each carry current and previous window statistics, and a report
 * totalling a From–To date range over a list of those rows.
 */
namespace Galvotec.Pos.Contracts.Promotions;

public sealed record CouponValidationDto(
    string Code,
    bool Valid,
    string? Reason,
    Guid? PromotionId,
    string? PromotionName,
    int? RemainingUses);

/// <summary>
/// Pairs each current figure with its previous-window counterpart; both change percentages are
/// nullable, so consumers must handle a missing value.
/// </summary>
public sealed record PromotionWindowStatsDto(
    int Orders,
    decimal Sales,
    decimal AverageTicket,
    int PreviousOrders,
    decimal PreviousSales,
    decimal PreviousAverageTicket,
    decimal? SalesChangePercent,
    decimal? AverageTicketChangePercent);

public sealed record PromotionReportRowDto(
    Guid PromotionId,
    string Name,
    PromotionKind Kind,
    int Uses,
    int Applications,
    decimal Discount,
    decimal GiftValue,
    decimal GiftQuantity,
    int CouponRedemptions,
    PromotionWindowStatsDto Window);

public sealed record PromotionReportDto(
    DateOnly From,
    DateOnly To,
    int ClosedOrders,
    int OrdersWithPromotion,
    decimal TotalDiscount,
    decimal GiftValue,
    decimal GiftQuantity,
    IReadOnlyList<PromotionReportRowDto> Rows);
