/*
 * Validation attributes check incoming portion data: Name needs 1–40 characters, and Id may be
 * left null.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Menu;

public sealed record PortionRequest
{
    public Guid? Id { get; init; }

    [Required, StringLength(40, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1,000,000 pass.
    /// </summary>
    [Range(0, 1_000_000)]
    public decimal Price { get; init; }

    public int SortOrder { get; init; }
}
