/*
 * Immutable positional record for one closed business day; BankEodWarning defaults to null when
 * omitted.
 */
namespace Galvotec.Pos.Contracts.Reports;

public sealed record BusinessDayDto(
    DateOnly Date,
    DateTimeOffset ClosedAt,
    string ClosedByName,
    string FiscalZReportNo,
    decimal NetSales,
    decimal TaxTotal,
    int ClosedOrderCount,
    string ReportHash,
    bool IsIntact,
    string BankEodWarning = null);
