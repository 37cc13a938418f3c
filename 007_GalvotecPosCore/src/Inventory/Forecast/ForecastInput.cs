/*
 * Immutable bundle of everything one forecast reads: the as-of date, daily consumption and
 * purchase history, stock on hand and in transit, pack, unit, overrides and settings. The list
 * properties default to empty arrays, so callers may leave them unset.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Tahmin çıkarmak için gereken TÜM girdiler.
/// </summary>
public sealed record ForecastInput
{
    public required DateOnly AsOf { get; init; }

    public DateOnly? HistoryStart { get; init; }

    public IReadOnlyList<DailyConsumption> Daily { get; init; } = Array.Empty<DailyConsumption>();

    public decimal? YearDemandTotal { get; init; }

    public IReadOnlyList<PurchaseRecord> Purchases { get; init; } = Array.Empty<PurchaseRecord>();

    public decimal OnHand { get; init; }

    public decimal InTransit { get; init; }

    public decimal? MinQuantity { get; init; }

    public PackSize Pack { get; init; }

    public StockUnit Unit { get; init; } = StockUnit.Piece;

    public int? LeadTimeDays { get; init; }

    /// <summary>
    /// ForecastReason.Build counts this as an override only when it is above zero. Null or zero
    /// falls back to the purchase-rhythm wording.
    /// </summary>
    public int? ReviewDaysOverride { get; init; }

    public int SeriesDays { get; init; } = 60;

    public ForecastSettings Settings { get; init; } = new();
}
