namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// One component of a menu item's recipe: a stock item and the quantity consumed per sold unit.
/// </summary>
public sealed record RecipeLineDto(
    Guid StockItemId,
    string StockItemName,
    decimal Quantity,
    StockUnit? Unit,
    Guid? ConversionId,
    string UnitLabel,
    decimal WastePercent,
    decimal GrossStockQuantity,
    StockUnit StockUnit,
    decimal Cost
);
