using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Statystyki QR menu. Read-only agregacja produktów
/// z osobnymi sekcjami dla sprzedaży i wyświetleń oraz — gdy dostępne —
/// analizą Menu Engineering i hintami sortowania.
/// </summary>
public sealed record QrMenuStatsDto(
    DateOnly From,
    DateOnly To,
    Guid? CategoryId,
    int? FromHour,
    int? ToHour,
    string Currency,
    bool HasStats,
    DateTimeOffset? StatsUpdatedAt,
    int TotalViews,
    int TotalClicks,
    decimal TotalSold,
    decimal TotalNetSales,
    bool HasCostAccess,
    bool HasCostData,
    MenuEngineeringDto MenuEngineering,
    IReadOnlyList<QrMenuStatsProductRow> Products,
    IReadOnlyList<QrMenuStatsCategoryRow> Categories,
    IReadOnlyList<QrMenuSortSuggestion> Suggestions);

/// <summary>
/// Sugestia sortowania produktów w obrębie jednej kategorii.
/// </summary>
public sealed record QrMenuSortSuggestion(
    Guid CategoryId,
    string CategoryName,
    IReadOnlyList<Guid> CurrentOrder,
    IReadOnlyList<Guid> SuggestedOrder,
    bool Changed,
    string Reason);
