namespace Galvotec.Pos.Core.Inventory;

/// <summary>Bir kalemin bir hareket türündeki toplam miktarı ve değeri.</summary>
public sealed record MovementTotal(Guid StockItemId, StockMovementType Type, decimal Quantity, decimal Value);

/// <summary>
/// Kalem bazında fark satırı (<see cref="InventoryAnalytics.Variance"/>); VariancePercent satış yoksa null.
/// </summary>
public sealed record VarianceLine(
    Guid StockItemId,
    decimal Expected,
    decimal SalesValue,
    decimal CompQuantity,
    decimal VoidWastedQuantity,
    decimal WastedQuantity,
    decimal WasteValue,
    decimal Counted,
    decimal CountAdjustmentValue,
    decimal? VariancePercent);

/// <summary>Reçete maliyetine göre kâr (<see cref="InventoryAnalytics.Profit"/>); yüzdeler net 0 ise null.</summary>
public sealed record ProductProfit(
    decimal SalePriceGross,
    decimal SalePriceNet,
    decimal RecipeCost,
    decimal GrossProfit,
    decimal? FoodCostPercent,
    decimal? MarginPercent);

/// <summary>Bir alım girişinin lotu: belge kodu, giriş anı, SKT, lot no ve giren miktar.</summary>
public sealed record ReceiptLot(
    Guid MovementId,
    string DocumentCode,
    DateTimeOffset ReceivedAt,
    DateOnly? ExpiryDate,
    string? LotNo,
    decimal Quantity);
