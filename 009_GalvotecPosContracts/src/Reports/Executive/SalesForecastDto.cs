namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Statistical sales forecast computed from historical days, with actual
/// and forecast figures for today, the week and the month.
/// <para>
/// <paramref name="Enough"/> is false when there is not enough history;
/// <paramref name="InsufficientReason"/> then explains why.
/// </para>
/// </summary>
public sealed record SalesForecastDto(
    bool Enough,
    string InsufficientReason,
    string Method,
    DateOnly AsOf,
    int HistoryDays,
    decimal TodayActual,
    decimal TodayForecast,
    decimal WeekActual,
    decimal WeekForecast,
    decimal MonthActual,
    decimal MonthForecast,
    decimal MonthForecastLow,
    decimal MonthForecastHigh,
    decimal TrendFactor);
