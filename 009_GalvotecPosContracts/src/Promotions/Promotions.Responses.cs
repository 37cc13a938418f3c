using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

// ─── Value Objects ───────────────────────────────────────────────────────────

/// <summary>Defines which products a promotion targets.</summary>
public sealed record PromotionTargetDto
{
    /// <summary>
    /// MaxLength here limits list counts, not string length: 500 products, 200 categories, 500
    /// exclusions. Empty lists are the defaults.
    /// </summary>
    public bool AllProducts { get; init; }
    [MaxLength(500)] public List<Guid> ProductIds { get; init; } = [];
    [MaxLength(200)] public List<Guid> CategoryIds { get; init; } = [];
    [MaxLength(500)] public List<Guid> ExcludedProductIds { get; init; } = [];
}

/// <summary>Restricts a promotion to a daily time-of-day window.</summary>
public sealed record PromotionTimeWindowDto
{
    /// <summary>
    /// Start and End are times of day with no date attached.
    /// </summary>
    public TimeOnly Start { get; init; }

    public TimeOnly End { get; init; }
}
