/*
 * Request and response records for undoing a bulk product edit and for moving products and
 * categories between stations. The Undo snapshots that ProductBulkResultDto returns have the same
 * type as the Items that ProductBulkUndoRequest takes.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Menu;

public sealed record ProductBulkResultDto(
    int Changed, int Unchanged,
    IReadOnlyList<ProductBulkLineDto> Lines, IReadOnlyList<ProductBulkSnapshot> Undo);

public sealed record ProductBulkUndoRequest
{
    [CountRange(1, 2000)] public List<ProductBulkSnapshot> Items { get; init; } = new();

    public ProductBulkKind? Kind { get; init; }
}

public sealed record StationMoveResultDto(int Products, int Categories);

public sealed record StationMoveRequest
{
    [CountRange(1, 50)]
    public List<string> From { get; init; } = new();

    /// <summary>
    /// StringLength passes a null To, so only a supplied destination is length-checked.
    /// </summary>
    [global::System.ComponentModel.DataAnnotations.StringLength(40)]
    public string? To { get; init; }
}
