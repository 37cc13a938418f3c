/*
 * Carries one stock movement of an item in a warehouse, with quantity, unit and total cost,
 * timing, and optional links to a document, order and product.
 */
namespace Galvotec.Pos.Contracts.Inventory;

public sealed record StockMovementDto(
    Guid Id,
    long Sequence,
    StockMovementType Type,
    Guid StockItemId,
    string StockItemName,
    StockUnit Unit,
    Guid WarehouseId,
    string WarehouseName,
    decimal Quantity,
    decimal UnitCost,
    decimal TotalCost,
    DateTimeOffset OccurredAt,
    DateOnly BusinessDate,
    Guid? DocumentId,
    string? DocumentCode,
    Guid? OrderId,
    Guid? OrderLineId,
    Guid? ProductId,
    bool IsReversal,
    string? Reason,
    string? UserName);
