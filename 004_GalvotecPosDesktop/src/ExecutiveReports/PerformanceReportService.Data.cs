using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Desktop;

namespace Galvotec.Pos.Desktop.ExecutiveReports;

/// <summary>
/// Data side of the demo product and staff reports: reads the generated history of
/// <see cref="ReportsDemoData"/> for a filtered period and rolls it up per product (<see cref="ProductTotals"/>)
/// or per staff member (<see cref="StaffTotals"/>).
/// </summary>
internal sealed partial class PerformanceReportService
{
    /// <summary>Orders a product needs in the period before it enters the menu-engineering matrix.</summary>
    private const int PopularityMinOrders = 3;

    /// <summary>Culture used to order product names.</summary>
    private static readonly CultureInfo SortCulture = CultureInfo.GetCultureInfo("tr-TR");

    private readonly ReportsDemoData _data;

    public PerformanceReportService(ReportsDemoData data) => _data = data;

    private DateOnly Today => _data.Today;
    private string Currency => _data.Currency;

    /// <summary>The filter's range, with an unset end taking <paramref name="today"/>.</summary>
    private static (DateOnly From, DateOnly To) ResolveRange(ExecReportFilter f, DateOnly today)
        => (f.From == default ? today : f.From, f.To == default ? today : f.To);

    /// <summary>One product's figures in a period. Cost is 0 (and RecipeCost null) for products without a cost.</summary>
    private sealed record ProductTotals(
        Guid ProductId, string ProductName, Guid? CategoryId, string CategoryName,
        decimal UnitsSold, decimal NetSales, decimal Cost, decimal Profit, decimal? MarginPct,
        int SalesCount, decimal? RecipeCost);

    private sealed record Data(List<ProductTotals> Rows);

    /// <summary>One staff member's figures in a period.</summary>
    private sealed record StaffTotals(
        int Orders, int Guests, decimal Net, decimal DiscountTotal,
        decimal CompTotal, int CompCount, decimal VoidTotal, int Voids);

    /// <summary>A share in percent, one decimal.</summary>
    private readonly record struct PctShare(decimal Pct);

    private Data Load(ExecReportFilter filter, DateOnly from, DateOnly to)
    {
        var lines = _data.FilteredOrders(filter, from, to)
            .SelectMany(o => o.Items
                .Where(i => filter.CategoryId is null || CategoryOf(i.ProductId) == filter.CategoryId)
                .Select(i => (Order: o, Item: i)))
            .ToList();
        var rows = lines.GroupBy(x => x.Item.ProductId).Select(g =>
        {
            _data.ProductsById.TryGetValue(g.Key, out var product);
            decimal units = g.Sum(x => x.Item.Quantity);
            // The order discount is prorated onto each line, as on the summary page.
            decimal net = Round2(g.Sum(x => x.Order.Subtotal > 0m ? x.Item.Total * x.Order.Total / x.Order.Subtotal : 0m));
            decimal? recipe = product?.UnitCost;
            decimal cost = Round2((recipe ?? 0m) * units);
            decimal profit = net - cost;
            decimal? margin = recipe is not null && net > 0m ? Round2(profit / net * 100m) : null;
            return new ProductTotals(g.Key, product?.Name ?? string.Empty, product?.CategoryId, CategoryName(product?.CategoryId),
                units, net, cost, profit, margin, g.Select(x => x.Order).Distinct().Count(), recipe);
        }).ToList();
        return new Data(rows);
    }

    private Dictionary<Guid, StaffTotals> LoadStaff(ExecReportFilter filter, DateOnly from, DateOnly to)
        => _data.FilteredOrders(filter, from, to)
            .GroupBy(o => o.UserId)
            .ToDictionary(g => g.Key, g => new StaffTotals(
                g.Count(),
                g.Sum(o => o.Covers),
                g.Sum(o => o.Total),
                g.Sum(o => o.Discount + o.Items.Where(i => !i.Offered).Sum(i => i.Discount)),
                g.Sum(o => o.Items.Where(i => i.Offered).Sum(i => i.Total)),
                g.Sum(o => o.Items.Count(i => i.Offered)),
                g.Sum(o => o.VoidedAmount),
                g.Sum(o => o.VoidedLines)));

    private Guid? CategoryOf(Guid productId) => _data.ProductsById.TryGetValue(productId, out var p) ? p.CategoryId : null;

    private string CategoryName(Guid? id) => id is { } key && _data.Categories.TryGetValue(key, out var name) ? name : string.Empty;

    private string UserName(Guid id) => _data.Users.TryGetValue(id, out var name) ? name : string.Empty;

    /// <summary>Largest-remainder shares of the values (one decimal, summing to 100).</summary>
    private static IReadOnlyList<PctShare> Distribute(IReadOnlyList<decimal> values)
        => ReportsDemoData.SharePercentages(values).Select(p => new PctShare(p)).ToList();

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This engine's own product record (same members as the top-level <see cref="DemoProduct"/>,
    /// which is what the history uses); PerformanceReportService.Models.cs gives it its positional deconstruction.
    /// </summary>
    public sealed partial record ReportProduct
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public Guid CategoryId { get; init; }
        public decimal Price { get; init; }
        public decimal Vat { get; init; }
        public decimal? UnitCost { get; init; }
    }
}
