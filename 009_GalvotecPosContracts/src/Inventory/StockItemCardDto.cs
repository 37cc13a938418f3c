namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Kartın maliyet geçmişinden bir satır.</summary>
public sealed record StockCostChangeDto(DateTimeOffset At, string UserName, decimal OldCost, decimal NewCost);

/// <summary>Kalem kartı — özet + depo dökümü + son hareketler + son maliyet değişiklikleri.</summary>
public sealed record StockItemCardDto(
    StockItemDto Item,
    IReadOnlyList<StockWarehouseLevelDto> Warehouses,
    IReadOnlyList<StockMovementDto> Movements,
    IReadOnlyList<StockCostChangeDto> CostChanges);
