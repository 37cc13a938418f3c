/*
 * Describes one modifier's effect on stock: the stock item, a quantity, an optional unit or
 * conversion reference, and a display label.
 */
using System;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record ModifierStockEffectDto(
    Guid Id, Guid ModifierId, string ModifierName,
    Guid StockItemId, string StockItemName,
    decimal Quantity, StockUnit? Unit, Guid? ConversionId,
    string UnitLabel);
