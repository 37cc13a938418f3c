/*
 * Records one item's counted stock in a warehouse; Range bounds are inclusive, so a count of zero
 * is accepted.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Sayım — tek kalemde sayılan stok.</summary>
public sealed record StockItemAdjustRequest
{
    [NotEmptyGuid] public Guid WarehouseId { get; init; }
    [Range(0, 10_000_000)] public decimal CountedQuantity { get; init; }
    [StringLength(500)] public string? Note { get; init; }
}
