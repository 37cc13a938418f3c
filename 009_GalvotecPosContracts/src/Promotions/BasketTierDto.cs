using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// One tier of a basket-total spend-and-save promotion: "subtotal ≥ Threshold
/// → apply Kind/Value to the matched line set".
/// </summary>
public sealed record BasketTierDto
{
    /// <summary>Subtotal threshold this tier's reward applies against — the "spend" in "spend $50, get $10 off".</summary>
    [Range(0, 10_000_000)]
    public decimal Threshold { get; init; }

    /// <summary>Reward kind over the matched line set. Defaults to Percent, the common case.</summary>
    public PromotionRewardKind Kind { get; init; } = PromotionRewardKind.Percent;

    /// <summary>
    /// Reward magnitude for this tier's kind.
    /// </summary>
    [Range(0, 10_000_000)]
    public decimal Value { get; init; }
}
