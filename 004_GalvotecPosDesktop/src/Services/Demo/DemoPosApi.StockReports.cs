using System.Net;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;


namespace Galvotec.Pos.Desktop.Services.Demo;

/// <summary>
/// Lokalna atrapa serwera POS w trybie demo.
/// Cały stan jest tylko w pamięci.
/// </summary>
public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    // ────────── Zapasy ──────────

    public Task<PagedResult<StockMovementDto>> GetStockMovementsAsync(
        StockMovementQuery q,
        CancellationToken ct = default) => Run(() =>
    {
        Require(Permission.ViewReports, null, false, true);
        var all = _stockMovements
            .Where(m => (q.ItemId is not { } item || m.ItemId == item)
                     && (q.WarehouseId is not { } wh || m.WarehouseId == wh)
                     && (q.Type is not { } type || m.Type == type)
                     && (q.From is not { } from || m.BusinessDate >= from)
                     && (q.To is not { } to || m.BusinessDate <= to)
                     && (q.DocumentId is not { } doc || m.DocumentId == doc)
                     && (q.OrderId is not { } order || m.OrderId == order))
            .OrderByDescending(m => m.Id)
            .ToList<DemoMov>();
        var (page, size) = Paging.Normalize(q.Page, q.PageSize);
        // Pages are 1-based, so page 3 with size 20 skips 40 rows. The total count is the whole
        // filtered set, not just this page.
        var items = all.Skip((page - 1) * size).Take(size).Select(MapMovement).ToList();
        return new PagedResult<StockMovementDto>(items, page, size, all.Count);
    });

    public long? SimulateBrokenChainAt
    {
        get => _simulateBrokenChainAt;
        set => _simulateBrokenChainAt = value;
    }

    public Task<StockChainVerifyDto> VerifyStockChainAsync(CancellationToken ct = default) =>
        Run(VerifyStockChain);

    private void RequireStockReports(bool includeProfitability)
    {
        Require(Permission.ViewReports, null, false, true);
        if (includeProfitability)
        {
            // Profitability needs this permission on top of the report permission.
            Require(Permission.StockView, null, false);
        }
    }

    private static void ValidateReportRange(DateOnly from, DateOnly to)
    {
        var error = ReportRange.Validate(from, to);
        if (error is not null)
        {
            throw Error(PosErrorCodes.ValidationFailed, error, HttpStatusCode.BadRequest);
        }
    }

    public Task<VarianceReportDto> GetVarianceReportAsync(DateOnly from, DateOnly to, Guid? warehouseId = null,
        CancellationToken ct = default) => Run(() =>
    {
        RequireStockReports(includeProfitability: false);
        ValidateReportRange(from, to);

        var mov = _stockMovements
            .Where(m => m.BusinessDate >= from && m.BusinessDate <= to && (warehouseId is not { } wh || m.WarehouseId == wh))
            .ToList();

        var lines = mov.GroupBy(m => m.ItemId).Select(g =>
        {
            // The indexer throws if a movement refers to an item missing from _stockItems.
            var p = _stockItems[g.Key];
            decimal Qty(params StockMovementType[] types) =>
                g.Where(m => types.Contains(m.Type)).Sum(m => m.Qty);
            decimal Value(params StockMovementType[] types) =>
                g.Where(m => types.Contains(m.Type)).Sum(m => m.Qty * m.Cost);
            // Sale and WasteSale quantities are negated, so stock going out is counted as a
            // positive usage figure.
            var theoreticalQty = -Qty(StockMovementType.Sale, StockMovementType.VoidWaste);
            var countAdjQty = Qty(StockMovementType.CountAdjustment);
            var theoreticalValue = -Value(StockMovementType.Sale, StockMovementType.VoidWaste); // wartość teoretyczna
            var wasteSaleQty = -Qty(StockMovementType.VoidWaste);
            var eodLossQty = -Qty(StockMovementType.CountAdjustment);
            var wasteQty = -Qty(StockMovementType.Waste);
            var wasteValue = -Value(StockMovementType.Waste);
            var countAdjValue = Value(StockMovementType.CountAdjustment);
            // The count adjustment is expressed as a percentage of theoretical usage, for example
            // -2 against 40 gives -5.0. It is null when there is no positive theoretical usage,
            // which also avoids dividing by zero.
            decimal? variancePct = theoreticalQty > 0
                ? Math.Round(countAdjQty / theoreticalQty * 100m, 1, MidpointRounding.AwayFromZero)
                : null;
            return new VarianceLineDto(p.Id, p.Name, p.BaseUnit, theoreticalQty, theoreticalValue, wasteSaleQty,
                eodLossQty, wasteQty, wasteValue, countAdjQty, countAdjValue, variancePct);
        }).Where(l => l.TheoreticalQuantity != 0 || l.CountAdjustmentQuantity != 0 || l.WasteQuantity != 0)
          .OrderBy(l => l.Name).ToList();

        return new VarianceReportDto(from, to, warehouseId, lines.Sum(l => l.TheoreticalValue),
            lines.Sum(l => l.WasteValue), lines.Sum(l => l.CountAdjustmentValue), lines);
    });

    public Task<RecipeCostReportDto> GetRecipeCostReportAsync(CancellationToken ct = default) =>
        Run(BuildRecipeCostReport);

    public Task<ProfitabilityReportDto> GetProfitabilityReportAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default) => Run(() =>
    {
        RequireStockReports(includeProfitability: true);
        ValidateReportRange(from, to);

        var closed = _orders.Values.Where(o => o.Status == OrderStatus.Closed
                                           && o.BusinessDate >= from && o.BusinessDate <= to).ToList();
        // ToDictionary throws if two lines of closed orders share an id. All lines are included
        // here, even cancelled ones, but the product grouping below filters them.
        var lineIds = closed.SelectMany(o => o.Lines).ToDictionary(l => l.Id);
        var sales = _stockMovements.Where(m => m.Type == StockMovementType.Sale
                                   && m.SourceLineId is { } sid && lineIds.ContainsKey(sid)).ToList();

        var products = closed.SelectMany(o => o.Lines.Where(l =>
                l.Status != LineStatus.Voided && !l.FromSetMenu))
            .GroupBy(l => l.Product.Id)
            .Select(g =>
            {
                var p = g.First().Product;
                var revenue = Money.Round(g.Sum(l => l.UnitPrice * l.Quantity)); // z VAT
                // Net revenue strips the product's tax rate from the gross amount, for example 123
                // at 23 percent gives 100.
                var net = Money.Round(g.Sum(l => l.UnitPrice * l.Quantity / (1m + p.TaxRatePercent / 100m)));
                var ids = g.Select(l => l.Id).ToHashSet();
                // The filter at line 125 only keeps movements with a line id, so the
                // null-forgiving access always finds a value.
                var cos = Money.Round(-sales.Where(m => ids.Contains(m.SourceLineId!.Value))
                    .Sum(m => m.Qty * m.Cost));
                // This is cost of sales over net revenue, for example 30 over 100 gives 30.0. It
                // is null unless both values are positive. Unlike the variance percentage, it uses
                // default midpoint rounding.
                decimal? marginPct = net > 0 && cos > 0
                    ? Math.Round(cos / net * 100m, 1)
                    : null;
                return new ProductProfitDto(p.Id, p.Name, g.Sum(l => l.Quantity), revenue, net, cos, net - cos, marginPct);
            })
            .OrderByDescending(x => x.GrossProfit)
            .ToList();

        // Waste and adjustments are filtered by movement date, while products are filtered by the
        // order date of closed orders.
        var period = _stockMovements.Where(m => m.BusinessDate >= from && m.BusinessDate <= to).ToList();
        var revNet = products.Sum(p => p.RevenueNet);
        var cost = products.Sum(p => p.CostOfSales);
        var waste = Money.Round(-period.Where(m => m.Type == StockMovementType.VoidWaste)
            .Sum(m => m.Qty * m.Cost));
        var adj = Money.Round(-period.Where(m => m.Type is StockMovementType.Waste
                or StockMovementType.CountAdjustment).Sum(m => m.Qty * m.Cost));
        // Net profit subtracts sales waste only. The production and end-of-day adjustment value is
        // reported separately and is not deducted. The ratio is null when there is no net revenue.
        return new ProfitabilityReportDto(from, to, revNet, cost, waste, adj, revNet - cost - waste,
            revNet > 0 ? Math.Round(cost / revNet * 100m, 1) : null, products);
    });
}
