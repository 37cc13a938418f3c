/*
 * Immutable records for promotion results; as records they compare by value across all fields, and
 * AppliedPromotion holds its affected lines as a read-only list.
 */
namespace Galvotec.Pos.Core.Promotions;

public sealed record AffectedLine(
    Guid LineId,
    decimal Quantity,
    decimal Amount,
    decimal GiftQuantity);

public sealed record AppliedPromotion(
    Guid PromotionId,
    string Name,
    string Label,
    PromotionKind Kind,
    PromotionLevel Level,
    decimal Amount,
    int Applications,
    IReadOnlyList<AffectedLine> Lines,
    string? CouponCode = null);

public sealed record LinePromotion(Guid LineId, Guid PromotionId, string Label, decimal Amount, decimal GiftQuantity);

public sealed record GiftSuggestion(Guid PromotionId, string PromotionName, Guid ProductId, int Quantity);

/// <summary>
/// MissingAmount is nullable, so a hint may carry no amount at all.
/// </summary>
public sealed record PromotionHint(Guid PromotionId, string Name, string Message, decimal? MissingAmount);
