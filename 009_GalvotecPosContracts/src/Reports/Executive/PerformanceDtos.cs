/*
 * Immutable positional records holding executive report results: a paged, sorted product view with
 * ranked lists, category and menu-engineering summaries, plus per-staff sales rows.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Record equality compares the list members with their default Equals, so separately built lists
/// with equal items need not make instances equal.
/// </summary>
public sealed record ProductPerformanceDto(
    string Currency,
    bool HasCostAccess,
    bool HasCostData,
    ExecReportFilter Filter,
    int TotalProducts,
    int Page,
    int PageSize,
    ProductSort Sort,
    IReadOnlyList<ProductRowDto> Rows,
    IReadOnlyList<ProductRowDto> TopRevenue,
    IReadOnlyList<ProductRowDto> TopQuantity,
    IReadOnlyList<ProductRowDto> TopProfit,
    IReadOnlyList<ProductRowDto> Slowest,
    IReadOnlyList<CategoryRowDto> Categories,
    MenuEngineeringDto MenuEngineering,
    IReadOnlyList<ProductRowDto> ClassifiedProducts);

/// <summary>
/// The nullable Previous values let a row carry no prior-period figures.
/// </summary>
public sealed record StaffRowDto(
    Guid UserId,
    string Name,
    string RoleName,
    int OrderCount,
    int GuestCount,
    decimal NetSales,
    decimal AverageTicket,
    decimal SharePercent,
    decimal CompTotal,
    int CompCount,
    decimal VoidTotal,
    int VoidCount,
    decimal DiscountTotal,
    decimal? PreviousNetSales,
    int? PreviousOrderCount);
