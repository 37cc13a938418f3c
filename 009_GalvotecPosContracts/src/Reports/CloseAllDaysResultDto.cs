/*
 * Closed days, one fiscal Z-report number, an optional counted cash session and the uncounted
 * session count.
 */
using Galvotec.Pos.Contracts.Cash;

namespace Galvotec.Pos.Contracts.Reports;

public sealed record CloseAllDaysResultDto(
    IReadOnlyList<BusinessDayDto> Days,
    string FiscalZReportNo,
    CashSessionDto? CountedSession,
    int UncountedSessionCount,
    string? BankEodWarning);
