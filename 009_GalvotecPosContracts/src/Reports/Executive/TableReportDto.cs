/*
 * Bundles a table report's currency, filter, summary figures, paging values and several read-only
 * lists of table and area rows.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Record equality calls each list's own Equals, so two reports with equal but separate lists are
/// unequal.
/// </summary>
public sealed record TableReportDto(
    string Currency,
    ExecReportFilter Filter,
    double OpenHours,
    int TableCount,
    int TotalSessions,
    double AverageSeatMinutes,
    int TotalRows,
    int Page,
    int PageSize,
    IReadOnlyList<TableRowDto> Rows,
    IReadOnlyList<TableRowDto> TopRevenue,
    IReadOnlyList<TableRowDto> TopOccupancy,
    IReadOnlyList<AreaRowDto> Areas,
    IReadOnlyList<TableRowDto> Layout,
    decimal MaxNetSales);
