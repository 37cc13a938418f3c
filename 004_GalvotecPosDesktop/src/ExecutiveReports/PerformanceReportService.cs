using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.Reports.Executive;

using Galvotec.Pos.Desktop;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ExecutiveReports;

internal sealed partial class PerformanceReportService
{
    /// <summary>
    /// Build the full ranked product list (sorted Net Sales descending by default).
    /// Cost, profit and margin columns and the menu engineering classes are only
    /// surfaced when cost access is granted.
    /// </summary>
    public ProductPerformanceDto Products(
        ExecReportFilter filter,
        ProductSort sort,
        int page,
        int pageSize,
        bool costAccess)
    {
        (DateOnly from, DateOnly to) = ResolveRange(filter, Today);
        filter = filter with { From = from, To = to };
        Data current = Load(filter, from, to);

        // Comparison window for the column deltas.
        Dictionary<Guid, ProductTotals>? prev = null;
        if (filter.Compare != ComparisonMode.None && ReportPeriods.Comparison(from, to, filter.Compare) is { } cmp)
            prev = Load(filter, cmp.Item1, cmp.Item2).Rows.ToDictionary(r => r.ProductId);
        // The popularity flag is shown only when cost access is granted and at least one row has a
        // recipe cost; otherwise the column stays null rather than false.
        bool popular = costAccess && current.Rows.Any(r => r.RecipeCost is not null);
        // Only products with at least PopularityMinOrders sales enter the classification, and
        // items without a recipe cost pass a null cost.
        var menu = MenuEngineering.Classify(
            current.Rows.Where(r => r.SalesCount >= PopularityMinOrders)
                .Select(r => new MenuEngineeringItem(r.ProductId, r.UnitsSold,
                    r.RecipeCost is null || r.UnitsSold <= 0m ? null : (r.NetSales - r.Cost) / r.UnitsSold)));
        // Shares are computed from the unsorted row order, so shares[i] lines up with current.Rows
        // by index; reordering rows before this would misalign the percentages.
        IReadOnlyList<PctShare> shares = Distribute(
            current.Rows.Select(r => r.NetSales).ToList());
        var rows = current.Rows.Select((r, i) =>
        {
            // The quadrant is withheld without cost access even when the classification exists.
            MenuClass quadrant = costAccess && menu.Available
                && menu.Classes.TryGetValue(r.ProductId, out MenuClass v) ? v : MenuClass.Unknown;
            // Cost columns need both cost access and a recipe cost for the product.
            bool costed = costAccess && r.RecipeCost is not null;
            return new ProductRowDto(
                r.ProductId, r.ProductName, r.CategoryId, r.CategoryName,
                r.UnitsSold, r.NetSales, shares[i].Pct,
                costed ? r.Cost : null,
                costed ? r.Profit : null,
                costed ? r.MarginPct : null,
                costed && r.UnitsSold > 0m ? Round2(r.Profit / r.UnitsSold) : null,
                quadrant,
                prev is not null && prev.TryGetValue(r.ProductId, out ProductTotals p) ? p.UnitsSold : null,
                prev is not null && prev.TryGetValue(r.ProductId, out ProductTotals pp) ? pp.NetSales : null);
        }).ToList();
        // Categories are ordered by net sales before their shares are distributed, so catShares[i]
        // pairs with groups[i].
        var groups = rows.GroupBy(r => r.CategoryId).OrderByDescending(g => g.Sum(r => r.NetSales)).ToList();
        IReadOnlyList<PctShare> catShares = Distribute(groups.Select(g => g.Sum(r => r.NetSales)).ToList());
        // Previous category totals come from previous product rows, so a category absent from the
        // earlier window gets no delta.
        Dictionary<Guid?, decimal>? prevCat = prev is null ? null
            : prev.Values.GroupBy(p => p.CategoryId)
                .ToDictionary(g => (Guid?)(g.Key ?? Guid.Empty), g => g.Sum(p => p.NetSales));
        // Cost, profit and the weighted margin count only rows with a margin. Example: margins 20
        // and 40 on sales 100 and 300 give (2000 + 12000) / 400 = 35. With no margin rows the
        // denominator is zero and the margin is 0.
        IReadOnlyList<CategoryRowDto> categories = groups.Select((g, i) =>
        {
            var withMargin = g.Where(r => r.MarginPercent is not null).ToList();
            decimal den = withMargin.Sum(r => r.NetSales);
            decimal numerator = withMargin.Sum(r => r.MarginPercent!.Value * r.NetSales);
            return new CategoryRowDto(
                g.Key, g.Key is null ? "Uncategorized" : g.First().CategoryName ?? string.Empty,
                g.Count(), g.Sum(r => r.Quantity), g.Sum(r => r.NetSales), catShares[i].Pct,
                costAccess ? withMargin.Sum(r => r.Cost!.Value) : null,
                costAccess ? withMargin.Sum(r => r.Profit!.Value) : null,
                costAccess ? (den == 0 ? 0 : Round2(numerator / den)) : null,
                prevCat is not null && prevCat.TryGetValue(g.Key ?? Guid.Empty, out decimal ps) ? ps : null);
        }).ToList();

        StringComparer cmp2 = StringComparer.Create(SortCulture, false);
        IOrderedEnumerable<ProductRowDto> sorted = sort switch
        {
            ProductSort.Quantity => rows.OrderByDescending(r => r.Quantity).ThenBy(r => r.Name, cmp2),
            ProductSort.Margin => rows.OrderByDescending(r => r.MarginPercent is not null).ThenByDescending(r => r.MarginPercent).ThenBy(r => r.Name, cmp2),
            ProductSort.QuantityAscending => rows.OrderBy(r => r.Quantity).ThenBy(r => r.Name, cmp2),
            ProductSort.Profit => rows.OrderByDescending(r => r.MarginPercent is not null).ThenByDescending(r => r.Profit).ThenBy(r => r.Name, cmp2),
            ProductSort.Name => rows.OrderBy(r => r.Name, cmp2),
            _ => rows.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, cmp2),
        };
        var ordered = sorted.ToList();
        // Page size is held to 1–200 and the page to at least 1; a page past the end yields an
        // empty list.
        int take = Math.Clamp(pageSize, 1, 200);
        int pg = Math.Max(1, page);
        // The reason shown when the matrix is off: no cost access first, then no recipe costs,
        // then the classifier's own reason.
        string phase = !costAccess ? Strings.Rep_Product_CostHidden
            : !popular ? Strings.Rep_Product_MatrixNeedOrders
            : menu.UnavailableReason;
        bool meAvail = costAccess && menu.Available;
        return new ProductPerformanceDto(
            Currency, costAccess, popular, filter, ordered.Count, pg, take, sort,
            ordered.Skip((pg - 1) * take).Take(take).ToList(),
            rows.OrderByDescending(r => r.NetSales).Take(10).ToList(),
            rows.OrderByDescending(r => r.Quantity).Take(10).ToList(),
            costAccess ? rows.Where(r => r.MarginPercent is not null).OrderByDescending(r => r.MarginPercent).Take(10).ToList()
                       : new List<ProductRowDto>(),
            rows.Where(r => r.MarginPercent is not null).OrderBy(r => r.MarginPercent!.Value).ThenBy(r => r.Name, cmp2).Take(10).ToList(),
            categories,
            new MenuEngineeringDto(
                meAvail, meAvail ? null : phase, menu.PopularityThresholdPercent,
                costAccess ? menu.AverageUnitProfit : default,
                costAccess ? menu.Classes.Values.Count(c => c == MenuClass.Star) : 0,
                costAccess ? menu.Classes.Values.Count(c => c == MenuClass.Plowhorse) : 0,
                costAccess ? menu.Classes.Values.Count(c => c == MenuClass.Puzzle) : 0,
                costAccess ? menu.Classes.Values.Count(c => c == MenuClass.Dog) : 0),
            rows.Where(r => r.Class != MenuClass.Unknown)
                .OrderBy(r => r.Class).ThenByDescending(r => r.Profit ?? 0m).ToList());
    }

    /// <summary>
    /// Staff performance per operator, ranked by net sales, with optional
    /// comparison deltas against the previous window.
    /// </summary>
    public StaffReportDto Staff(ExecReportFilter filter)
    {
        (DateOnly from, DateOnly to) = ResolveRange(filter, Today);
        filter = filter with { From = from, To = to };
        Dictionary<Guid, StaffTotals> current = LoadStaff(filter, from, to);
        Dictionary<Guid, StaffTotals>? prev = null;
        if (filter.Compare != ComparisonMode.None
            && ReportPeriods.Comparison(from, to, filter.Compare) is { } comparison)
        {
            prev = LoadStaff(filter, comparison.Item1, comparison.Item2);
        }

        // Ranking is by net sales only; ties keep dictionary enumeration order.
        var ranked = current.OrderByDescending(row => row.Value.Net).ToList();
        // Negative net sales count as zero so refunds cannot produce negative shares; shares
        // follow the ranked order.
        IReadOnlyList<PctShare> shares = Distribute(ranked.Select(value => Math.Max(0m, value.Value.Net)).ToList());
        var rows = ranked
            .Select((row, i) => new StaffRowDto(
                row.Key, UserName(row.Key), string.Empty,
                row.Value.Orders, row.Value.Guests, row.Value.Net,
                row.Value.Orders == 0 ? 0m : Round2(row.Value.Net / row.Value.Orders),
                shares[i].Pct,
                row.Value.CompTotal, row.Value.CompCount, row.Value.VoidTotal, row.Value.Voids, row.Value.DiscountTotal,
                prev is not null && prev.TryGetValue(row.Key, out var old) ? old.Net : null,
                prev is not null && prev.TryGetValue(row.Key, out old) ? old.Orders : null))
            .ToList();

        return new StaffReportDto(
            Currency,
            filter,
            rows.Sum(r => r.NetSales),
            rows.Sum(r => r.OrderCount),
            rows);
    }

    /// <summary>
    /// Total minutes covered by the union of the intervals, so overlapping or touching spans count
    /// once. Intervals whose end is not after their start are dropped. Example: 9:00–10:00 and
    /// 9:30–11:00 merge to 120 minutes, not 150.
    /// </summary>
    private static double IntervalMinutes(IEnumerable<(DateTime Start, DateTime End)> intervals)
    {
        double total = 0;
        DateTime? start = null;
        DateTime? end = null;
        foreach ((DateTime s, DateTime e) in intervals.Where(i => i.End > i.Start).OrderBy(i => i.Start))
        {
            // A start after the current end opens a new run; a start equal to the end extends the
            // run instead, so back-to-back spans merge.
            if (end is null || s > end)
            {
                if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
                start = s;
                end = e;
            }
            else if (e > end) end = e;
        }
        // The last open run is only added after the loop, so a single interval is still counted.
        if (end is not null) total += (end.Value - start!.Value).TotalMinutes;
        return total;
    }
}
