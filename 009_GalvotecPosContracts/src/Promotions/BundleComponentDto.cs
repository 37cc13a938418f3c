using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// One component of a multibuy Bundle promotion's set. Label is a display
/// snapshot only (a human-readable summary like "2 × Slurpee"); Target is
/// what identifies the component.
/// </summary>
public sealed record BundleComponentDto
{
    /// <summary>The scope this component's line must resolve to.</summary>
    [Required]
    public PromotionTargetDto Target { get; init; } = new();

    /// <summary>Whole units required from this component's resolved line. Default 1.</summary>
    [Range(1, 20)]
    public int Quantity { get; init; } = 1;

    /// <summary>
    /// Display snapshot only, never a matching key. Null is allowed.
    /// </summary>
    [StringLength(40)]
    public string? Label { get; init; }
}
