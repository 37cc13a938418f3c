/*
 * Sets an item's unit cost; zero fails the 0.0001 lower bound.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Maliyet güncelleme.</summary>
public sealed record StockItemCostRequest
{
    [Range(0.0001, 10_000_000)] public decimal UnitCost { get; init; }
}
