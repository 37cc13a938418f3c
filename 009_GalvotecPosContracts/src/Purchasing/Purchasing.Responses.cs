/*
 * Shapes a Purchase Assistant summary: totals as of a given date, plus a Top list of per-item
 * suggestion lines.
 */
namespace Galvotec.Pos.Contracts.Purchasing;

// ─── Purchase Assistant ─────────────────────────────────────────────────────

/// <summary>Short summary of the purchase suggestions.</summary>
public sealed record PurchaseSuggestionSummaryDto(
    DateOnly AsOf,
    int ItemCount,
    decimal EstimatedNetTotal,
    int CriticalCount,
    IReadOnlyList<PurchaseSuggestionSummaryLineDto> Top);

/// <summary>
/// One entry in the Top list. Pack, supplier, net total and depletion date are nullable, so
/// consumers must handle them being absent.
/// </summary>
public sealed record PurchaseSuggestionSummaryLineDto(
    Guid StockItemId,
    string Name,
    decimal SuggestedQuantity,
    string UnitLabel,
    decimal? SuggestedPacks,
    string? PackLabel,
    string? SupplierName,
    decimal? EstimatedNetTotal,
    DateOnly? EstimatedDepletionDate,
    ForecastConfidence Confidence);
