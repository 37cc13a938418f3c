/*
 * Validation attributes check incoming category data: Name needs 1–60 characters, KitchenStation
 * at most 40, and IsActive defaults to true.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu;

public sealed record CategoryRequest
{
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    public int SortOrder { get; init; }

    /// <summary>
    /// Accepts "#" plus six hex digits, optionally two more, e.g. #1A2B3C or #1A2B3CFF.
    /// </summary>
    [RegularExpression(@"^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$")]
    public string Color { get; init; }

    [StringLength(40)]
    public string KitchenStation { get; init; }

    public bool IsActive { get; init; } = true;

    public List<string>? Stations { get; init; }
}
