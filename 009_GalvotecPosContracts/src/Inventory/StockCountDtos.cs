/*
 * Request shapes for a stock count: opening one for a warehouse with a note and counted lines,
 * then changing its lines, or cancelling with a reason.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record CountLineRequest
{
	[NotEmptyGuid]
	public Guid StockItemId { get; init; }

	/// <summary>
	/// Zero is within range; negative counts fail validation.
	/// </summary>
	[Range(0, 10_000_000)]
	public decimal CountedQuantity { get; init; }

	public StockUnit? Unit { get; init; }
	public Guid? ConversionId { get; init; }
}

public sealed record StartCountRequest
{
	[NotEmptyGuid]
	public Guid WarehouseId { get; init; }

	[StringLength(500)]
	public string Note { get; init; } = null!;

	[CountRange(0, 500)]
	public List<CountLineRequest> Lines { get; init; } = [];
}

public sealed record CountLinesRequest
{
	[CountRange(0, 500)]
	public List<CountLineRequest> Lines { get; init; } = [];

	/// <summary>
	/// Travels with Lines, so one request can both send lines and drop items.
	/// </summary>
	[CountRange(0, 500)]
	public List<Guid> RemoveItemIds { get; init; } = [];
}

public sealed record CancelCountRequest
{
	[StringLength(500)]
	public string Reason { get; init; } = null!;
}
