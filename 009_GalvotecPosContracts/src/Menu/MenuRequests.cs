/*
 * Request records for creating or updating a modifier group and its modifiers. DataAnnotations
 * attributes validate them, and the same attributes check each nested ModifierRequest in the list.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

public sealed record ModifierRequest
{
    public Guid? Id { get; init; }

    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    [EnumDataType(typeof(ModifierKind))]
    public ModifierKind Kind { get; init; } = ModifierKind.Extra;

    /// <summary>
    /// The range includes negative values, so a modifier can lower the item price as well as raise
    /// it, e.g. -1.50 for "no cheese".
    /// </summary>
    [Range(-100000, 100000)]
    public decimal PriceDelta { get; init; }

    public int SortOrder { get; init; }
    public bool IsActive { get; init; } = true;
}

public sealed record ModifierGroupRequest
{
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// This bound and MaxSelect are each checked alone against 0–50.
    /// </summary>
    [Range(0, 50)]
    public int MinSelect { get; init; }

    [Range(0, 50)]
    public int MaxSelect { get; init; }

    public int SortOrder { get; init; }
    public bool IsActive { get; init; } = true;

    [CountRange(0, 100)]
    public List<ModifierRequest> Modifiers { get; init; } = new();
}
