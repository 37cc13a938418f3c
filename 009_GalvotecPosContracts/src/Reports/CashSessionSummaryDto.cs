namespace Galvotec.Pos.Contracts.Reports;

/// <summary>
/// Totals for one register session in the end-of-day report; ExpectedCash, CountedCash and
/// Difference are null when the session has no such figures.
/// </summary>
public sealed record CashSessionSummaryDto(
    Guid SessionId,
    string RegisterName,
    CashSessionStatus Status,
    decimal OpeningCash,
    decimal CashSales,
    decimal MovementsIn,
    decimal MovementsOut,
    decimal? ExpectedCash,
    decimal? CountedCash,
    decimal? Difference);
