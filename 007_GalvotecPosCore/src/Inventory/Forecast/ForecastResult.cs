namespace Galvotec.Pos.Core.Inventory.Forecast;

/// <summary>
/// Demand over one consumption window, demand being sold, staff consumption and waste together.
/// </summary>
/// <param name="Days">The window size in days.</param>
/// <param name="ObservedDays">Days inside the window that carry an entry.</param>
/// <param name="Sales">Quantity sold over the window.</param>
/// <param name="Comp">Quantity taken as staff consumption over the window.</param>
/// <param name="Waste">Quantity logged as waste over the window.</param>
/// <param name="Demand">Sales plus comp plus waste over the window.</param>
/// <param name="DailyAverage">Demand per observed day.</param>
public sealed record ConsumptionWindow(int Days, int ObservedDays, decimal Sales, decimal Comp, decimal Waste, decimal Demand, decimal DailyAverage);

/// <summary>
/// One day of the consumption trend, the demand plus the figures last year that the seasonality check reads.
/// </summary>
/// <param name="Date">The business day.</param>
/// <param name="Sales">Quantity sold on that day.</param>
/// <param name="Comp">Quantity taken as staff consumption on that day.</param>
/// <param name="Waste">Quantity logged as waste on that day.</param>
/// <param name="Demand">Sales plus comp plus waste, zero on a day without an entry.</param>
/// <param name="Observed">True on a day that carries an entry, false on a quiet day inside the observed range.</param>
/// <param name="LastYearDemand">Demand on the same date one year earlier, null outside the captured data.</param>
public sealed record ConsumptionPoint(DateOnly Date, decimal Sales, decimal Comp, decimal Waste, decimal Demand, bool Observed, decimal? LastYearDemand);

/// <summary>
/// One receipt in the history, with the price change against the previous receipt of the same item.
/// </summary>
/// <param name="Purchase">The receipt.</param>
/// <param name="PriceChangePercent">Change in unit price against the previous receipt, signed, null on the first receipt.</param>
public sealed record PurchaseHistoryEntry(PurchaseRecord Purchase, decimal? PriceChangePercent);

/// <summary>
/// Everything the forecast learns about one article from its own history.
/// Rhythm and the suggestion come back empty for an article with no registered arrivals.
/// </summary>
/// <param name="LastPurchases">Recent receipts, newest first.</param>
/// <param name="Last15">Consumption over the demand window.</param>
/// <param name="Last30">Consumption over the comparison window.</param>
/// <param name="Series">The full consumption trend, oldest first.</param>
/// <param name="RhythmDays">Days between consecutive receipts, null without enough registered dates.</param>
/// <param name="PurchaseDayCount">Registered purchase dates over the whole history.</param>
/// <param name="TypicalPurchaseQuantity">Typical arrival size for the suggestion, null without a usable recent rhythm.</param>
/// <param name="EstimatedDepletionDate">Date the on-hand stock runs out at the demand rate, null outside the depletion rule.</param>
/// <param name="DaysOfCover">Days one delivery covers at the demand rate, null without usable demand.</param>
/// <param name="HistoryDays">Days of registered history, the distance between the first arrival day and the last known date, the basis of the new item rule.</param>
public sealed record ItemStatistics(
    IReadOnlyList<PurchaseHistoryEntry> LastPurchases,
    ConsumptionWindow Last15,
    ConsumptionWindow Last30,
    IReadOnlyList<ConsumptionPoint> Series,
    decimal? RhythmDays,
    int PurchaseDayCount,
    decimal? TypicalPurchaseQuantity,
    DateOnly? EstimatedDepletionDate,
    int? DaysOfCover,
    int HistoryDays);
