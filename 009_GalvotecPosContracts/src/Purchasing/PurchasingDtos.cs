using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Purchasing;

#if false // repeats the records built in PurchaseHistoryDto.cs, ConsumptionHistoryDtos.cs, DemandForecastDto.cs, PurchaseSuggestionDto.cs
/// <summary>Egy elemző-kártya egy utolsó beszerzési bizonylatának adatai.</summary>
public sealed record PurchaseHistoryDto(
    int DocumentId,
    DateOnly ArrivalDate,
    string SupplierName,
    decimal Quantity,
    StockUnit Unit);

/// <summary>Egy visszanézési ablak (15 / 30 nap).</summary>
public sealed record ConsumptionWindowDto(
    int Days,
    DateOnly From,
    DateOnly To,
    decimal Consumed,
    decimal Purchased);

/// <summary>Egy nap fogyása és beszerzése.</summary>
public sealed record ConsumptionPointDto(
    DateOnly Date,
    decimal Consumed,
    decimal Purchased);

/// <summary>A beszerzési keresletbecslés kimenete.</summary>
public sealed record DemandForecastDto(
    decimal? DailyMovingAverage,
    decimal? AverageMin,
    decimal? AverageMax,
    decimal QuantityMin,
    decimal QuantityMax);

/// <summary>A javasolt rendelés: utánrendelési mennyiség és hiány.</summary>
public sealed record PurchaseSuggestionDto(
    decimal SuggestedOrderQty,
    decimal Shortfall);
#endif

/// <summary>
/// A Beszerzés ablak számára egy készletcikk beszerzési elemző-kártyája:
/// rendelési adatok + hiány/utánrendelés elemző + fogyás a készletből
/// összesítő és napi sorozat + beszerzési tevékenység összesítő + utolsó
/// bizonylatok.
/// </summary>
public sealed record PurchaseInsightDto(
    Guid StockItemId,
    string Name,
    string Code,
    string? Group,
    StockUnit Unit,
    decimal OnHand,
    decimal InTransit,
    decimal? MinQuantity,
    StockLevelStatus Status,
    DateOnly AsOf,
    Guid? SupplierId,
    string? SupplierName,
    IReadOnlyList<PurchaseHistoryDto> LastPurchases,
    ConsumptionWindowDto Last15,
    ConsumptionWindowDto Last30,
    IReadOnlyList<ConsumptionPointDto> Series,
    decimal? RhythmDays,
    int PurchaseCount,
    decimal? TypicalPurchaseQuantity,
    DateOnly? EstimatedDepletionDate,
    int? DaysOfCover,
    DemandForecastDto Forecast,
    PurchaseSuggestionDto Suggestion);
