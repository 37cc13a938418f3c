/*
 * Stock quantity held in one warehouse, with the warehouse name for display.
 */
namespace Galvotec.Pos.Contracts.Inventory;

public sealed record StockWarehouseLevelDto(Guid WarehouseId, string WarehouseName, decimal Quantity);
