namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// One rung of a basket-value promo ladder. When the basket's pre-discount
/// value reaches <see cref="Threshold"/>, this tier unlocks.
/// </summary>
public sealed record BasketTier(
    decimal Threshold,
    PromotionRewardKind Kind,
    decimal Value);
