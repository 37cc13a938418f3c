/*
 * Builds the executive sales summary from a normalized filter, loading sales for the requested
 * range and for the preceding period, then deriving KPIs, time series, an hour heatmap, category
 * shares, top products, a forecast and alerts into one DTO. The caller's cost access decides
 * whether cost data is loaded and reported. The same file registers the report services as scoped,
 * replacing any earlier cash-facts provider registration.
 */
using System.Security.Claims;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Reporting.Ops;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    public async Task<ExecSummaryDto> SummaryAsync(ClaimsPrincipal? user, ExecReportFilter requested, CancellationToken ct)
    {
        // The normalized filter drives every later query, and anchorDate is the reference date for
        // the forecast and alerts.
        var (filter, anchorDate) = await NormalizeAsync(requested, ct);
        var settings = await _settings.GetAsync(_db, ct);
        var includeCosts = HasCostAccess(user);
        var isTrial = _license.IsTrial;

        var granularity = ReportPeriods.Effective(filter.Granularity, filter.From, filter.To);

        var current = await ExecSalesData.LoadAsync(_db, filter, filter.From, filter.To, isTrial, includeCosts, ct);

        // The prior period is always loaded as the previous period, even when Compare is None,
        // because alerts compare against it; only the prior KPIs, series and label are suppressed
        // then.
        var bounds = CurrentComparisonRange(filter, ComparisonMode.PreviousPeriod);
        var prior = await ExecSalesData.LoadAsync(_db, filter, bounds.Value.Item1, bounds.Value.Item2, isTrial, includeCosts, ct);

        // namesById maps each product Id to its CategoryId and is used for category shares and
        // ranking.
        var namesById = await _db.Products.AsNoTracking().Select(p => new { p.Id, p.CategoryId }).ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);
        var categoryNames = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        var currentProducts = ExecSalesData.Products(current);
        var kpis = ToPeriodKpis(current, currentProducts, includeCosts);
        var priorKpis = filter.Compare is ComparisonMode.None ? null : ToPeriodKpis(prior, ExecSalesData.Products(prior), includeCosts);

        var series = BuildSalesSeries(current, granularity, settings.BusinessDayStartHour, null);
        var priorSeries = filter.Compare is ComparisonMode.None
            ? null
            : BuildSalesSeries(prior, granularity, settings.BusinessDayStartHour, series.Count);

        var heatmap = BuildHeatCells(current);
        var categories = BuildCategoryShares(currentProducts, namesById, categoryNames);
        var topProducts = RankTopProducts(currentProducts, namesById, categoryNames);

        var forecast = await GetForecastAsync(isTrial, anchorDate, ct);
        var alerts = await GetAlertsAsync(includeCosts, anchorDate, currentProducts, ExecSalesData.Products(prior), current, prior, kpis, ct);

        return new ExecSummaryDto(
            _time.GetLocalNow(), settings.CurrencyCode, settings.RestaurantName, includeCosts, filter, granularity, kpis, priorKpis,
            filter.Compare is ComparisonMode.None ? null : $"{Capitalize(ReportPeriods.ComparisonName(filter.Compare))} {prior.From:d.M.}–{prior.To:d.M.}",
            series, priorSeries, heatmap, categories, forecast, alerts, topProducts);
    }
}

public static class ExecReportSetup
{
    public static IServiceCollection AddPosExecReports(this IServiceCollection services)
    {
        services.AddScoped<ExecReportService>();
        services.AddScoped<ExecReportSettingsService>();
        services.AddScoped<ExecCashReportService>();
        services.AddScoped<ExecTableReportService>();
        services.AddScoped<ExecDensityReportService>();
        // RemoveAll drops every existing IExecCashFactsProvider registration so that exactly one
        // scoped provider remains.
        services.RemoveAll<IExecCashFactsProvider>();
        services.AddScoped<IExecCashFactsProvider, ExecCashFactsProvider>();
        return services;
    }
}
