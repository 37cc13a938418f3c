/*
 * Holds one cash session's report figures: register, status, opening cash, sales and movements,
 * with expected, counted and difference amounts nullable.
 */
using Galvotec.Pos.Core.Cash;

namespace Galvotec.Pos.Core.Reporting;

public sealed record CashSessionSummary(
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
