using System.Globalization;
using System.Security.Claims;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>Executive reports: product performance, staff performance and stock cover.</summary>
public sealed partial class ExecReportService
{
    /// <summary>Share of the first count in the sum of both counts, in percent, rounded to one decimal
    /// (midpoint away from zero); 0 when both are zero.</summary>
    internal static decimal CancellationRatePct(int voids, int orders)
        => voids + orders == 0 ? 0m : decimal.Round(voids * 100m / (voids + orders), 1, MidpointRounding.AwayFromZero);

    /// <summary>Losses as a percentage of gross sales plus voids, rounded to one decimal; 0 when that base is not positive.</summary>
    internal static decimal LossRatePct(ExecPeriodData period)
    {
        // The base adds voided amounts back to gross sales, so the rate is measured against
        // everything rung up, not only what was kept. Example: gross 900, voids 100, losses 50
        // gives 50 × 100 / 1000 = 5.0.
        var baseSales = period.GrossSales + period.VoidTotal;
        // A zero or negative base returns 0 rather than dividing; a negative base would otherwise
        // flip the sign of the rate.
        return baseSales <= 0m ? 0m : decimal.Round(period.LossTotal * 100m / baseSales, 1, MidpointRounding.AwayFromZero);
    }

    private static readonly CultureInfo RU = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Margin percent = (net − cost) / net × 100; null when the cost is unknown or the net revenue is not positive.</summary>
    internal static decimal? MarginPct(ExecSalesData.ProductAgg? p)
        => p is not null && p.Cost.HasValue && p.NetExVat > 0
            ? (p.NetExVat - p.Cost.Value) / p.NetExVat * 100m : (decimal?)null;

    /// <summary>Products sold at least 5 times in both windows whose margin percent fell by 5 points or more
    /// against the previous window; biggest drop first.</summary>
    private static IReadOnlyList<(string Name, decimal CurMarginPct, decimal PrevMarginPct)> MarginDeclines(
        IReadOnlyList<ExecSalesData.ProductAgg> cur, IReadOnlyList<ExecSalesData.ProductAgg> prev)
    {
        // Products under 5 units in the previous window are dropped here, so a product that
        // qualifies now but not before is never compared. ToDictionary throws on a duplicate
        // ProductId, so the previous list must hold one row per product.
        var prevById = prev.Where(p => p.Quantity >= 5m).ToDictionary(p => p.ProductId);
        var rows = new List<(string, decimal, decimal, decimal)>();
        // The unrounded margins are compared, so a drop of 4.96 points is excluded even though the
        // rounded figures shown may differ by 5.0.
        foreach (var p in cur.Where(p => p.Quantity >= 5m))
            if (prevById.TryGetValue(p.ProductId, out var prevP) && MarginPct(p) is { } cm && MarginPct(prevP) is { } pm && pm - cm >= 5m)
                rows.Add((p.Name, decimal.Round(cm, 1), decimal.Round(pm, 1), pm - cm));
        // Sorting uses the unrounded drop kept in the fourth field, so ties between rounded values
        // still order by the true difference.
        return rows.OrderByDescending(x => x.Item4).Select(x => (x.Item1, x.Item2, x.Item3)).ToList();
    }

    /// <summary>
    /// Stock cover runs on the business date, not the server clock, so a day boundary matches the
    /// other reports.
    /// </summary>
    public async Task<StockCoverReportDto> StockCoverAsync(CancellationToken ct)
    {
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        var groups = await _purchasing.SuggestionsAsync(null, null, null, true, ct);
        return ExecStockCover.Report(today, groups.Suppliers.SelectMany(g => g.Lines));
    }

    private sealed class OrderWithLine
    {
        public required Order O { get; init; }
        public required OrderLine L { get; init; }
    }
}
