/*
 * Builds the product-performance report for an executive dashboard. It loads the period's
 * per-product sales, and the prior period's when a comparison is requested. It joins them with
 * catalogue and category names and runs menu-engineering classification on profitable data. It
 * then builds per-product rows and per-category roll-ups, and filters, sorts and pages the rows.
 * Profit figures and menu classes depend on the caller's cost access.
 */
using System;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    public async Task<ProductPerformanceDto> Products(ClaimsPrincipal user, ExecReportFilter requested, Guid? productId, string? search, ProductSort sort, int? page, int? pageSize, CancellationToken ct)
    {
        // Only the normalized filter is used; the second tuple element is discarded.
        var (filter, _) = await NormalizeAsync(requested, ct);
        var settings = await _settings.GetAsync(_db, ct);
        var cost = HasCostAccess(user);
        var preview = _license.IsTrial;

        // In trial mode the preview flag is passed through. The cost flag controls whether cost
        // data is loaded for the current period.
        var total = await ExecSalesData.LoadAsync(_db, filter, filter.From, filter.To, preview, cost, ct);
        var sold = ExecSalesData.Products(total);
        var anySold = sold.Any(p => p.Quantity > 0m || p.NetSales > 0m);

        var catalog = await _db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.CategoryId, p.Name })
            .ToDictionaryAsync(p => p.Id, ct);

        var categoriesByProduct = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        Dictionary<Guid, ExecSalesData.ProductAgg>? prior = null;
        // Prior data loads only when a comparison mode is set and a comparison range exists. It is
        // loaded without cost, so only its quantity and net sales are read later.
        if (filter.Compare != ComparisonMode.None && CurrentComparisonRange(filter, ComparisonMode.None) is { } earlier)
        {
            var earlierData = await ExecSalesData.LoadAsync(_db, filter, earlier.From, earlier.To, preview, false, ct);
            prior = ExecSalesData.Products(earlierData).ToDictionary(p => p.ProductId);
        }

        // Only products with net sales above zero are classified. Unit profit is (net ex VAT minus
        // cost) divided by quantity, for example (100 − 60) / 8 = 5. It is null when cost is
        // unknown or quantity is zero.
        var engineering = MenuEngineering.Classify(
            sold.Where(p => p.NetSales > 0m).Select(p => new MenuEngineeringItem(p.ProductId, p.Quantity, p.Cost is { } c && p.Quantity > 0m ? (p.NetExVat - c) / p.Quantity : null)).ToList());

        // Precedence: missing cost access wins, then no sales, otherwise the engine's own reason.
        // The reason is only emitted when the menu is unavailable.
        var reason = engineering.UnavailableReason;
        if (!cost) reason = ExecLocalization.CostAccessRequired();
        else if (!anySold) reason = ExecLocalization.NoSalesYet();

        var menu = new MenuEngineeringDto(
            cost && engineering.Available,
            cost && engineering.Available ? null : reason,
            engineering.PopularityThresholdPercent,
            engineering.AverageUnitProfit,
            engineering.Classes.Values.Count(c => c == MenuClass.Star),
            engineering.Classes.Values.Count(c => c == MenuClass.Plowhorse),
            engineering.Classes.Values.Count(c => c == MenuClass.Puzzle),
            engineering.Classes.Values.Count(c => c == MenuClass.Dog));

        // Revenue share must sum to 100 across the catalogue actually sold.
        var revenueShares = ExecMoney.Percentages(sold.Select(p => p.NetExVat).ToList());

        // Rows are built in the same order as sold, so revenueShares[i] lines up with row i.
        var rows = new List<ProductRowDto>(sold.Count);
        for (var i = 0; i < sold.Count; i++)
        {
            var item = sold[i];
            catalog.TryGetValue(item.ProductId, out var meta);
            var profit = item.Cost is { } unitCost ? item.NetExVat - unitCost : (decimal?)null;

            // Margin is rounded to one decimal away from zero, for example a profit of 1 on 3
            // gives 33.3. Profit per unit is rounded to two decimals, for example 40 / 3 gives
            // 13.33.
            var grossProfit = profit is { } u && item.NetExVat > 0m ? Math.Round(u / item.NetExVat * 100m, 1, MidpointRounding.AwayFromZero) : (decimal?)null;
            var profitPerUnit = profit is { } up && item.Quantity > 0m ? Math.Round(up / item.Quantity, 2, MidpointRounding.AwayFromZero) : (decimal?)null;

            // The catalogue name wins over the sales name. A product missing from the catalogue
            // gets a null category and the no-category label. Menu class is Unknown without cost
            // access or for unclassified products. Prior values are null without a comparison and
            // 0 when the product had no prior sales.
            rows.Add(new ProductRowDto(
                item.ProductId,
                meta?.Name ?? item.Name,
                meta?.CategoryId,
                meta is not null && categoriesByProduct.TryGetValue(meta.CategoryId, out var cat) ? cat : ExecLocalization.NoCategory(),
                item.Quantity,
                item.NetSales,
                revenueShares[i],
                item.Cost,
                profit,
                grossProfit,
                profitPerUnit,
                cost && engineering.Classes.TryGetValue(item.ProductId, out var klass) ? klass : MenuClass.Unknown,
                prior is null ? null : prior.GetValueOrDefault(item.ProductId)?.Quantity ?? 0m,
                prior is null ? null : prior.GetValueOrDefault(item.ProductId)?.NetSales ?? 0m));
        }

        var categories = new List<CategoryRowDto>();
        // Shares and groups use the identical ordering (net sales descending, then category key),
        // so categoryShares[index] matches groups[index].
        var categoryShares = ExecMoney.Percentages(rows.GroupBy(r => r.CategoryId).OrderByDescending(g => g.Sum(r => r.NetSales)).ThenBy(g => g.Key).Select(g => g.Sum(r => r.NetSales)).ToList());
        var groups = rows.GroupBy(r => r.CategoryId).OrderByDescending(g => g.Sum(r => r.NetSales)).ThenBy(g => g.Key).ToList();
        // Prior products missing from the catalogue are dropped, so they count toward no category.
        var priorByCategory = prior is null ? null : prior.Values
            .GroupBy(p => catalog.TryGetValue(p.ProductId, out var entry) ? entry.CategoryId : (Guid?)null)
            .Where(g => g.Key is not null)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.NetSales));

        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            // Cost and profit total only the costed rows and stay null when no row in the group
            // has cost.
            var costed = group.Where(r => r.Cost is not null).ToList();
            decimal? groupCost = costed.Count > 0 ? costed.Sum(r => r.Cost ?? 0m) : null;
            decimal? groupProfit = costed.Count > 0 ? costed.Sum(r => r.Profit ?? 0m) : null;
            // Net ex VAT is re-summed from sold by catalogue category because the rows hold only
            // net sales. The margin denominator therefore includes uncosted products too.
            var netEx = sold.Where(p => (catalog.TryGetValue(p.ProductId, out var entry) ? entry.CategoryId : (Guid?)null) == group.Key).Sum(p => p.NetExVat);
            decimal? gross = groupProfit is { } sp && netEx > 0m ? Math.Round(sp / netEx * 100m, 1, MidpointRounding.AwayFromZero) : null;

            // Prior category sales are null without a comparison and 0 for the uncategorised group
            // or a category with no prior sales.
            categories.Add(new CategoryRowDto(
                group.Key,
                group.Key is { } id && categoriesByProduct.TryGetValue(id, out var categoryName) ? categoryName : ExecLocalization.NoCategory(),
                group.Count(),
                group.Sum(r => r.Quantity),
                group.Sum(r => r.NetSales),
                categoryShares[index],
                groupCost,
                groupProfit,
                gross,
                priorByCategory is null ? null : group.Key is { } key ? priorByCategory.GetValueOrDefault(key) : 0m));
        }

        // The product and search filters affect only the paged list. Category roll-ups and top-ten
        // lists use all rows.
        var query = rows.AsEnumerable();
        if (productId is { } pid) query = query.Where(r => r.ProductId == pid);
        if (!String.IsNullOrWhiteSpace(search)) query = query.Where(r => r.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || (r.CategoryName?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false));

        // For Profit and Margin, rows with a value sort ahead of null ones. QuantityAscending
        // orders by net sales ascending. Ties are broken by name in the current culture.
        var ranked = (sort switch
        {
            ProductSort.Quantity => query.OrderByDescending(r => r.Quantity).ThenBy(r => r.Name, StringComparer.CurrentCulture),
            ProductSort.Profit => query.OrderByDescending(r => r.Profit is not null).ThenByDescending(r => r.Profit).ThenBy(r => r.Name, StringComparer.CurrentCulture),
            ProductSort.QuantityAscending => query.OrderBy(r => r.NetSales).ThenBy(r => r.Name, StringComparer.CurrentCulture),
            ProductSort.Margin => query.OrderByDescending(r => r.MarginPercent is not null).ThenByDescending(r => r.MarginPercent).ThenBy(r => r.Name, StringComparer.CurrentCulture),
            ProductSort.Name => query.OrderBy(r => r.Name, StringComparer.CurrentCulture),
            _ => query.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, StringComparer.CurrentCulture),
        }).ToList();

        // Page size defaults to 25 and is clamped to 1–200. The page is at least 1 with no upper
        // bound, so page 3 of size 25 skips 50 rows and may return none.
        var size = Math.Clamp(pageSize ?? 25, 1, 200);
        var index2 = Math.Max(1, page ?? 1);
        // The profit top ten is empty without cost access. The lowest-sales list takes only rows
        // with quantity above zero. The final list holds costed rows by category name, then profit
        // descending.
        return new ProductPerformanceDto(
            settings.CurrencyCode,
            cost,
            cost && anySold,
            filter,
            ranked.Count,
            index2,
            size,
            sort,
            ranked.Skip((index2 - 1) * size).Take(size).ToList(),
            // Always the whole period, never just the current page.
            rows.OrderByDescending(r => r.NetSales).ThenBy(r => r.Name, StringComparer.CurrentCulture).Take(10).ToList(),
            rows.OrderByDescending(r => r.Quantity).ThenBy(r => r.Name, StringComparer.CurrentCulture).Take(10).ToList(),
            cost ? rows.Where(r => r.Profit is not null).OrderByDescending(r => r.Profit).ThenBy(r => r.Name, StringComparer.CurrentCulture).Take(10).ToList() : [],
            rows.Where(r => r.Quantity > 0m).OrderBy(r => r.NetSales).ThenBy(r => r.Name, StringComparer.CurrentCulture).Take(10).ToList(),
            categories,
            menu,
            rows.Where(r => r.Profit is not null).OrderBy(r => r.CategoryName).ThenByDescending(r => r.Profit ?? 0m).ToList());
    }
}
