namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>
/// Tedarikçi bazında otomatik sipariş önerisi.
/// </summary>
public sealed record PurchaseSuggestionListDto(
    DateTimeOffset At,
    DateOnly AsOf,
    Guid? WarehouseId,
    int? HorizonDays,
    int ItemCount,
    decimal EstimatedNetTotal,
    decimal EstimatedGrossTotal,
    IReadOnlyList<PurchaseSupplierGroupDto> Suppliers);
