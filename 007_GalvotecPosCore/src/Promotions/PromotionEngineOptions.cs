namespace Galvotec.Pos.Core.Promotions;

/// <summary>Options that control how promotions are selected and combined.</summary>
public sealed record PromotionEngineOptions
{
    public PromotionSelectionMode Mode { get; init; } = PromotionSelectionMode.BestForCustomer;

    /// <summary>A product line receives at most one promotion by default.</summary>
    public bool OneProductPromotionPerLine { get; init; } = true;

    /// <summary>
    /// Caps basket-level promotions applied together; the default of 1 lets only one basket-wide
    /// deal apply.
    /// </summary>
    public int MaxBasketPromotions { get; init; } = 1;

    /// <summary>
    /// Shared instance carrying every default; records are immutable, so callers derive variants
    /// with a with-expression.
    /// </summary>
    public static PromotionEngineOptions Default { get; } = new();
}
