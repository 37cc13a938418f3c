using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// PO önerisi satırı.
/// </summary>
public sealed record PurchaseDraftLineDto(
    Guid Id,
    int LineNo,
    Guid StockItemId,
    string StockItemName,
    decimal Quantity,
    StockUnit? Unit,
    Guid? ConversionId,
    string UnitLabel,
    decimal StockQuantity,
    StockUnit StockUnit,
    decimal? UnitPrice,
    decimal? VatRate,
    decimal NetAmount,
    decimal VatAmount,
    decimal? SuggestedStockQuantity,
    string Reason);
