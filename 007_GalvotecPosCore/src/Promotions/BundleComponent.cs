namespace Galvotec.Pos.Core.Promotions;

/// <summary>
/// One slot in a bundle: a target (category, product, etc.) and how many
/// units of the target the customer must contribute.
/// </summary>
public sealed record BundleComponent(
    PromotionTarget Target,
    int Quantity = 1,
    string? Label = null);
