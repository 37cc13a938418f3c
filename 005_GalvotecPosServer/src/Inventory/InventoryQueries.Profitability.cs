/*
 * Builds a profitability report for closed orders in a date range. Revenue is summed per product
 * from non-voided order lines. Cost of sales and complimentary cost come from the sale cost rows
 * returned by ExecCosts.SaleCostsAsync, and waste comes from waste stock movements.
 * ToProductProfit turns each product total plus its looked-up cost into a report row, and the rows
 * are sorted by gross profit.
 */
using Microsoft.EntityFrameworkCore;
using StockMovementType = Galvotec.Pos.Core.Inventory.StockMovementType;

using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Reporting;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryQueries
{
    /// <summary>Lợi nhuận gộp theo sản phẩm trong kỳ: doanh thu thuần, giá vốn bán, chi phí khác, hao hụt.</summary>
    public async Task<ProfitabilityReportDto> ProfitabilityAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var (f, t) = await ResolveRangeAsync(from, to, ct);

        // AsSplitQuery loads lines and payments in separate queries, so each order is not repeated
        // for every line-payment pair. Both date bounds are inclusive.
        var orders = await db.Orders.AsNoTracking()
            .Include(o => o.Lines)
            .Include(o => o.Payments)
            .Where(o => o.BusinessDate >= f && o.BusinessDate <= t && o.Status == OrderStatus.Closed)
            .AsSplitQuery()
            .ToListAsync(ct);

        // Keyed by product id; the name comes from the first line seen for that product.
        var byProduct = new Dictionary<Guid, (string Name, decimal Qty, decimal Gross, decimal Net)>();
        foreach (var order in orders)
        {
            var effective = order.GetEffectiveLineAmounts();
            foreach (var line in order.Lines.Where(l => !l.IsVoided))
            {
                // A line with no entry in the effective amounts counts as zero gross.
                var gross = effective.GetValueOrDefault(line.Id);
                var net = MoneyMath.SplitGross(gross, line.TaxRatePercent).Item1;
                (string Name, decimal Qty, decimal Gross, decimal Net) cur = byProduct.TryGetValue(line.ProductId, out var existing)
                    ? existing
                    : (line.ProductName, 0m, 0m, 0m);
                // Complimentary lines still add their gross and net amounts but not their
                // quantity, so Qty counts only charged units.
                byProduct[line.ProductId] = (cur.Name, cur.Qty + (line.IsComplimentary ? 0m : line.Quantity), cur.Gross + gross, cur.Net + net);
            }
        }

        var saleRows = await ExecCosts.SaleCostsAsync(
            db,
            db.Orders.AsNoTracking().Where(o => o.Status == OrderStatus.Closed && o.BusinessDate >= f && o.BusinessDate <= t),
            null,
            ct);

        // The sum is negated so waste reports as a positive cost. A null sum (no movements)
        // becomes 0.
        var waste = -await db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate >= f && m.BusinessDate <= t && (m.Type == StockMovementType.Waste || m.Type == StockMovementType.VoidWaste))
            .SumAsync(m => (decimal?)m.TotalCost, ct) ?? 0m;

        // Costs are negated to positive values. ToDictionary throws if two Sale rows share a
        // product id.
        var saleCost = saleRows
            .Where(c => c.Type == StockMovementType.Sale && c.ProductId.HasValue)
            .ToDictionary(c => c.ProductId!.Value, c => -c.Value);

        var products = byProduct
            .Select(kv => ToProductProfit(kv, saleCost))
            .OrderByDescending(p => p.GrossProfit)
            .ToList();

        var revenue = products.Sum(p => p.RevenueNet);
        // This totals every Sale row, including rows without a product id, so it can exceed the
        // sum of the product costs.
        var cogs = MoneyMath.Round(-saleRows.Where(c => c.Type == StockMovementType.Sale).Sum(c => c.Value));
        var complimentaryCost = MoneyMath.Round(-saleRows.Where(c => c.Type == StockMovementType.Comp).Sum(c => c.Value));

        // Cost ratio example: revenue 200, cogs 50, complimentary 10 gives 30.00. The ratio is
        // null when revenue is not positive.
        return new ProfitabilityReportDto(
            f,
            t,
            revenue,
            cogs,
            complimentaryCost,
            MoneyMath.Round(waste),
            revenue - cogs - complimentaryCost,
            revenue > 0m ? Math.Round((cogs + complimentaryCost) / revenue * 100m, 2, MidpointRounding.AwayFromZero) : null,
            products);
    }

    /// <summary>Ürün satırı: satış maliyeti ürünün satış hareketlerinden, yüzde net cironun payı.</summary>
    private static ProductProfitDto ToProductProfit(
        KeyValuePair<Guid, (string Name, decimal Qty, decimal Gross, decimal Net)> kv, IReadOnlyDictionary<Guid, decimal> saleCost)
    {
        // A product with no sale cost row gets cost 0. For example, net 120.00 and cost 45.00 give
        // profit 75.00 and a percentage of 37.50.
        var cost = MoneyMath.Round(saleCost.GetValueOrDefault(kv.Key));
        var net = MoneyMath.Round(kv.Value.Net);
        return new ProductProfitDto(kv.Key, kv.Value.Name, kv.Value.Qty, MoneyMath.Round(kv.Value.Gross), net, cost, net - cost,
            net > 0m ? Math.Round(cost / net * 100m, 2, MidpointRounding.AwayFromZero) : null);
    }
}
