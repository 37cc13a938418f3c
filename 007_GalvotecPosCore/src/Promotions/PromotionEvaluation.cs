using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// Result of evaluating promotions against the current cart. Amounts are negative.
/// Applied = display ledger; Lines = per-cart-line amounts;
/// GiftSuggestions / Hints = informational; BasketPromotionId = the basket promotion.
/// </summary>
public sealed record PromotionEvaluation(
    IReadOnlyList<AppliedPromotion> Applied,
    IReadOnlyList<LinePromotion> Lines,
    decimal BasketAmount,
    Guid? BasketPromotionId,
    string? BasketLabel,
    IReadOnlyList<GiftSuggestion> GiftSuggestions,
    IReadOnlyList<PromotionHint> Hints)
{
    /// <summary>
    /// Shared instance for "no promotions apply": every list is empty, so LineTotal and
    /// TotalDiscount both come out as 0m. The empty arrays are never written to, so callers may
    /// hold or return this one instance safely.
    /// </summary>
    public static PromotionEvaluation Empty { get; } = new(
        Array.Empty<AppliedPromotion>(),
        Array.Empty<LinePromotion>(),
        0m,
        null,
        null,
        Array.Empty<GiftSuggestion>(),
        Array.Empty<PromotionHint>());

    /// <summary>Sum of per-line promo amounts (negative).</summary>
    public decimal LineTotal => Lines.Sum(l => l.Amount);

    /// <summary>Line and basket promo amounts combined (negative).</summary>
    public decimal TotalDiscount => LineTotal + BasketAmount; // both <= 0
}
