using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports.Executive
{
    /// <summary>Full Cash report payload.</summary>
    public sealed record CashReportDto(
        string Currency,
        ExecReportFilter Filter,
        decimal ThresholdAmount,
        bool CanSeeOthers,
        int SessionCount,
        int ClosedSessionCount,
        decimal NetDifference,
        decimal OverageTotal,
        decimal ShortageTotal,
        int OverThresholdCount,
        IReadOnlyList<CashSessionRowDto> Sessions,
        IReadOnlyList<CashUserRowDto> Users,
        IReadOnlyList<CashPeriodRowDto> Days,
        IReadOnlyList<CashPeriodRowDto> Months);

    /// <summary>One session (shift) in the Cash statement: expected / counted / difference + note.</summary>
    public sealed record CashStatementRowDto(
        DateOnly Date,
        string RegisterName,
        Guid SessionId,
        decimal Expected,
        decimal Counted,
        decimal Difference,
        string Note);

    /// <summary>One month group of the Cash statement: its sessions and the month's own totals.</summary>
    public sealed record CashStatementMonthDto(
        string Label,
        DateOnly Start,
        IReadOnlyList<CashStatementRowDto> Rows,
        decimal Overage,
        decimal Shortage,
        decimal Net);
}
