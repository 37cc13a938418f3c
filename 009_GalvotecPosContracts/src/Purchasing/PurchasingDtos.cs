using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Contracts.Purchasing;

/// <summary>Egy elemző-kártya egy utolsó beszerzési bizonylatának adatai.</summary>
public sealed partial record PurchaseHistoryDto
{
    public int DocumentId { get; init; }
    public DateOnly ArrivalDate { get; init; }
    public decimal Quantity { get; init; }
    public StockUnit Unit { get; init; }
}

/// <summary>Egy visszanézési ablak (15 / 30 nap).</summary>
public sealed partial record ConsumptionWindowDto
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public decimal Consumed { get; init; }
    public decimal Purchased { get; init; }
}

/// <summary>Egy nap fogyása és beszerzése.</summary>
public sealed partial record ConsumptionPointDto
{
    public decimal Consumed { get; init; }
    public decimal Purchased { get; init; }
}

/// <summary>A beszerzési keresletbecslés kimenete.</summary>
public sealed partial record DemandForecastDto
{
    public decimal? DailyMovingAverage { get; init; }
    public decimal? AverageMin { get; init; }
    public decimal? AverageMax { get; init; }
    public decimal QuantityMin { get; init; }
    public decimal QuantityMax { get; init; }
}

/// <summary>A javasolt rendelés: utánrendelési mennyiség és hiány.</summary>
public sealed partial record PurchaseSuggestionDto
{
    public decimal SuggestedOrderQty { get; init; }
    public decimal Shortfall { get; init; }
}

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
