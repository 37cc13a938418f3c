using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Promotions;

/// <summary>
/// Calendar/time-window scheduling for a promotion.
/// </summary>
public sealed record PromotionScheduleDto
{
    /// <summary>Local date the promotion starts firing. Null = no start limit.</summary>
    public DateOnly? StartDate { get; init; }

    /// <summary>Local date the promotion stops firing. Null = no end limit.</summary>
    public DateOnly? EndDate { get; init; }

    /// <summary>
    /// Days of the week this fires on. Empty by default.
    /// </summary>
    [MaxLength(7)]
    public List<DayOfWeek>? Days { get; init; } = new();

    /// <summary>
    /// Local time-of-day windows. Empty by default.
    /// </summary>
    [MaxLength(6)]
    public List<PromotionTimeWindowDto>? TimeWindows { get; init; } = new();
}
