/*
 * Describes stock written off from a warehouse as waste, with one reason covering every line.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record WasteRequest
{
    [NotEmptyGuid] public Guid WarehouseId { get; init; }
    /// <summary>
    /// An omitted Reason falls back to Other.
    /// </summary>
    public WasteReason Reason { get; init; } = WasteReason.Other;
    [StringLength(500)] public string? Note { get; init; }

    [Required, CountRange(1, 200)]
    public List<StockDocumentLineRequest> Lines { get; init; } = new();
}
