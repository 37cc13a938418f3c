namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Per-period KPIs for an inclusive date range.
/// <para>
/// <see cref="CostOfSales"/>, <see cref="GrossProfit"/> and <see cref="MarginPercent"/> are
/// nullable and may be absent when cost data is missing.
/// </para>
/// </summary>
public sealed record PeriodKpisDto(
    DateOnly From,
    DateOnly To,
    decimal NetSales,
    decimal GrossSales,
    int OrderCount,
    int GuestCount,
    decimal AverageTicket,
    decimal PerGuest,
    decimal? CostOfSales,
    decimal? GrossProfit,
    decimal? MarginPercent,
    bool HasCostData,
    decimal CompTotal,
    decimal VoidTotal,
    decimal DiscountTotal,
    decimal LossTotal,
    int CancelledOrderCount,
    int VoidedLineCount,
    int? PeakHour,
    decimal PeakHourSales,
    int PeakHourOrders,
    IReadOnlyList<PaymentShareDto> Payments);

/// <summary>
/// One headline metric for a day, hour or weekday bucket.
/// <para><see cref="Label"/> is a UI-ready short label.</para>
/// </summary>
public sealed record SeriesPointDto(
    DateOnly Start,
    int Hour,
    string Label,
    decimal NetSales,
    int OrderCount);

/// <summary>
/// One cell of the day-of-week x hour-of-day heatmap.
/// </summary>
public sealed record HeatCellDto(int Weekday, int Hour, decimal NetSales, int OrderCount);
