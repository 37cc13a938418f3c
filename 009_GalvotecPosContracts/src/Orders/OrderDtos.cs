/*
 * Describes how a bill is split: callers pick order lines, optionally with partial quantities, and
 * get back the balance plus numbered parts, each with an amount and its lines.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Orders;

public sealed record LineSelectionDto
{
    [NotEmptyGuid]
    public Guid LineId { get; init; }

    /// <summary>
    /// Range accepts 0.001 to 9999, and a null Quantity passes validation because RangeAttribute
    /// treats null as valid.
    /// </summary>
    [Range(0.001, 9999)]
    public decimal? Quantity { get; init; }
}

public sealed record SplitPartDto(int No, string? Label, decimal Amount, IReadOnlyList<LineSelectionDto> Lines);

public sealed record SplitPreviewResponse(decimal Balance, IReadOnlyList<SplitPartDto> Parts);
