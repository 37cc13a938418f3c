/*
 * Immutable records carrying an executive sales report: a summary comparing current and previous
 * periods, and per-product rows.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports.Executive
{
    /// <summary>
    /// TopProducts defaults to null, so callers may omit it; PreviousSeries and PreviousLabel are
    /// also nullable, but Previous must always be supplied.
    /// </summary>
    public sealed record ExecSummaryDto(
        DateTimeOffset GeneratedAt,
        string Currency,
        string? BusinessName,
        bool HasCostAccess,
        ExecReportFilter Filter,
        ChartGranularity EffectiveGranularity,
        PeriodKpisDto Current,
        PeriodKpisDto Previous,
        string? PreviousLabel,
        IReadOnlyList<SeriesPointDto> Series,
        IReadOnlyList<SeriesPointDto>? PreviousSeries,
        IReadOnlyList<HeatCellDto> Heatmap,
        IReadOnlyList<CategoryShareDto> Categories,
        SalesForecastDto Forecast,
        IReadOnlyList<ExecAlertDto> Alerts,
        IReadOnlyList<TopProductDto>? TopProducts = null);

    /// <summary>
    /// Cost, profit, margin and previous-period values are nullable, so a row can be built without
    /// them.
    /// </summary>
    public sealed record ProductRowDto(
        Guid ProductId,
        string Name,
        Guid? CategoryId,
        string? CategoryName,
        decimal Quantity,
        decimal NetSales,
        decimal SharePercent,
        decimal? Cost,
        decimal? Profit,
        decimal? MarginPercent,
        decimal? UnitProfit,
        MenuClass Class,
        decimal? PreviousQuantity,
        decimal? PreviousNetSales);
}
