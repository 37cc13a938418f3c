namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Birleşik sonuç: istatistiksel profil, talep tahmini ve satın alma önerisi.
/// </summary>
public sealed record ItemForecast(
    ItemStatistics Statistics,
    DemandForecast Demand,
    PurchaseSuggestion Suggestion);
