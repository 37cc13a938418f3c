/*
 * Builds one period's executive sales data as grouped rows for both report formats, then rolls
 * those rows up per product. LoadAsync runs separate aggregate queries over a shared filtered
 * order query for hours, lines, payments, voids and cancellations, and loads costs only on
 * request. It then appends negated rows for fiscal returns in the same date range, so later sums
 * net them out. Products consumes the finished ExecPeriodData and spreads its NetSales across
 * products.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Ortak sorgu/okuma katmanı — Excel ve PDF aynı satırları tüketir.
/// </summary>
public static class ExecSalesData
{
    /// <summary>Error code for a reversed date range or one longer than the allowed number of days.</summary>
    public const string RangeTooWide = "Report.Filter.RangeTooWide";

    /// <summary>
    /// Dates are inclusive on both ends, and a null f.CategoryId means no category filter; each
    /// query is run to a list before the returns step adds rows to those lists.
    /// </summary>
    public static async Task<ExecPeriodData> LoadAsync(
        PosDbContext db, ExecReportFilter f, DateOnly from, DateOnly to, bool includeTrial, bool withCost,
        CancellationToken ct)
    {
        var baseOrders = ExecOrderFilter.ClosedOrders(db, f, from, to, includeTrial);
        var cat = f.CategoryId;

        // Orders with no ClosedAt are counted under hour 0.
        var dayHours = await baseOrders
            .GroupBy(o => new { o.BusinessDate, Hour = o.ClosedAt != null ? o.ClosedAt.Value.Hour : 0 })
            .Select(g => new DayHourRow(g.Key.BusinessDate, g.Key.Hour, g.Sum(o => o.TotalAmount),
                g.Count(), g.Sum(o => o.GuestCount), g.Sum(o => o.DiscountAmount)))
            .ToListAsync(ct);

        var lineQ = from o in baseOrders
                    from l in o.Lines
                    where l.Status != LineStatus.Voided
                    select new { o, l };
        // The category check is a subquery on Products per line, so lines whose product has no
        // matching row drop out.
        if (cat is { } c) lineQ = lineQ.Where(x => db.Products.Any(p => p.Id == x.l.ProductId && p.CategoryId == c));
        var lines = await lineQ
            .GroupBy(x => new { x.l.ProductId, x.l.TaxRatePercent, x.l.IsComplimentary })
            .Select(g => new LineGroupRow(
                g.Key.ProductId, g.Max(x => x.l.ProductName), g.Key.TaxRatePercent, g.Key.IsComplimentary,
                g.Sum(x => x.l.Quantity), g.Sum(x => x.l.GrossAmount), g.Sum(x => x.l.DiscountAmount),
                g.Sum(x => x.l.TotalAmount),
                g.Sum(x => x.o.Subtotal > 0 ? x.l.TotalAmount * x.o.TotalAmount / x.o.Subtotal : 0m),
                g.Sum(x => x.o.Subtotal > 0 ? x.l.TotalAmount * x.o.DiscountAmount / x.o.Subtotal : 0m)))
            .ToListAsync(ct);

        var pays = await baseOrders.SelectMany(o => o.Payments).Where(p => !p.IsVoided)
            .GroupBy(p => new { p.Type, p.MealCardType })
            .Select(g => new PaymentGroupRow(g.Key.Type, g.Key.MealCardType, g.Count(), g.Sum(p => p.Amount)))
            .ToListAsync(ct);

        // Voids and cancellations are read from orders of every status, not only the base orders.
        var anyStatus = AnyStatusOrders(db, f, from, to, includeTrial);
        var voidsQ = from o in anyStatus
                     from l in o.Lines
                     where l.Status == LineStatus.Voided
                     select new { o, l };
        if (cat is { } vc) voidsQ = voidsQ.Where(x => db.Products.Any(p => p.Id == x.l.ProductId && p.CategoryId == vc));
        var voids = await voidsQ
            .GroupBy(x => x.l.VoidedByUserId ?? x.o.WaiterUserId)
            .Select(g => new VoidGroupRow(g.Key, g.Count(), g.Sum(x => x.l.GrossAmount)))
            .ToListAsync(ct);

        // Cancelled orders that were merged into another order are left out of this count.
        int cancelledOrders = await anyStatus
            .CountAsync(o => o.Status == OrderStatus.Cancelled && o.MergedIntoOrderId == null, ct);

        // Costs stays null unless withCost is set, and Products then leaves every Cost null.
        IReadOnlyList<SaleCostRow>? costs = withCost ? await ExecCosts.SaleCostsAsync(db, baseOrders, cat, ct) : null;

        // Tam iade akışı Order.Status=Refunded yapar → baseOrders dışı kalır; iadeler SATIŞ'tan
        // düşülmeli ki Z-rapor (Net satışlar) ile örtüşsün. Kalem bazı: sipariş kalemlerini mirror eder;
        // kategori filtresi de buna göre kesilir.
        var returns = await db.FiscalReturns.AsNoTracking()
            .Where(r => r.BusinessDate >= from && r.BusinessDate <= to).ToListAsync(ct);
        if (returns.Count > 0)
        {
            var rIds = returns.Select(r => r.OrderId).Distinct().ToList();
            // Orders behind the returns pass the same report filter, and any return whose order is
            // filtered out is skipped in the loop below.
            var rOrders = await ExecOrderFilter.Apply(db, db.Orders.AsNoTracking()
                    .Where(o => rIds.Contains(o.Id) && (includeTrial || !o.IsTrialSale)), f, false, false, false)
                .Include(o => o.Lines).Include(o => o.Payments).AsSplitQuery().ToDictionaryAsync(o => o.Id, ct);
            // A null set means every returned line is kept.
            var inCategory = cat is { } rc
                ? (await db.Products.AsNoTracking().Where(p => p.CategoryId == rc).Select(p => p.Id).ToListAsync(ct)).ToHashSet()
                : null;
            foreach (var fr in returns.Where(r => rOrders.ContainsKey(r.OrderId)))
            {
                var ret = ReportService.ToReportReturn(fr, rOrders[fr.OrderId]);
                var lns = ret.Lines.Where(l => inCategory is null || inCategory.Contains(l.ProductId)).ToList();
                // A return row carries zero order, guest and discount figures, so it lowers hourly
                // sales without changing counts.
                dayHours.Add(new DayHourRow(fr.BusinessDate, fr.At.Hour, -ret.Amount, 0, 0, 0m));
                // Each kept line is added as non-complimentary with quantity and amounts negated
                // and its discount fields set to zero.
                lines.AddRange(lns.Select(l => new LineGroupRow(l.ProductId, l.ProductName, l.TaxRatePercent, false,
                    -l.Quantity, -l.Amount, 0m, -l.Amount, -l.Amount, 0m)));
                // Only non-zero refund parts become payment rows, with a count of 0 and a negative
                // amount.
                if (ret.CashAmount != 0m) pays.Add(new PaymentGroupRow(PaymentType.Cash, null, 0, -ret.CashAmount));
                if (ret.CardAmount != 0m) pays.Add(new PaymentGroupRow(PaymentType.CreditCard, null, 0, -ret.CardAmount));
                if (ret.MealCardAmount != 0m) pays.Add(new PaymentGroupRow(PaymentType.MealCard, ret.MealCardType, 0, -ret.MealCardAmount));
            }
        }

        return new ExecPeriodData
        {
            From = from, To = to, DayHours = dayHours, Lines = lines, Payments = pays,
            Voids = voids, CancelledOrders = cancelledOrders, Costs = costs, CategoryFiltered = cat is not null,
        };
    }

    /// <summary>
    /// Filters on the inclusive date range and trial flag only, with no order-status condition.
    /// </summary>
    public static IQueryable<Order> AnyStatusOrders(
        PosDbContext db, ExecReportFilter f, DateOnly from, DateOnly to, bool includeTrial)
        => ExecOrderFilter.Apply(db, db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate >= from && o.BusinessDate <= to && (includeTrial || !o.IsTrialSale)),
            f, false, false, false);

    /// <summary>Ürün bazında toplam: net satış ürünlere dağıtılır (yuvarlama eşitlenir), vergi-hariç tutar ve satış maliyeti eklenir.</summary>
    public static IReadOnlyList<ProductAgg> Products(ExecPeriodData d)
    {
        // Rows for one product are merged across tax rates and complimentary flags; Qty skips
        // complimentary rows, and NetEx removes VAT per row, e.g. 118 at 18% gives 100.
        var rows = d.Lines
            .GroupBy(l => l.ProductId)
            .Select(g => new
            {
                Id = g.Key,
                Name = g.First().ProductName,
                Qty = g.Where(l => !l.Complimentary).Sum(l => l.Quantity),
                Eff = g.Sum(l => l.Effective),
                NetEx = g.Sum(l => l.Effective / (1 + l.TaxRate / 100m)),
            })
            .Where(x => x.Qty > 0 || x.Eff != 0)
            .OrderBy(x => x.Id)
            .ToList();

        // d.NetSales is split across rows weighted by Eff, and allocated[i] lines up with rows[i].
        var allocated = ExecMoney.Allocate(rows.Select(x => x.Eff).ToList(), d.NetSales);
        // Sale movement values are negated and rounded per product; products without one get a
        // null Cost.
        var saleCost = d.Costs?.Where(c => c.Type == StockMovementType.Sale && c.ProductId is { })
            .GroupBy(c => c.ProductId!.Value).ToDictionary(g => g.Key, g => MoneyMath.Round(-g.Sum(c => c.Value)));

        return rows.Select((x, i) => new ProductAgg(
            x.Id, x.Name, x.Qty, allocated[i], MoneyMath.Round(x.NetEx), saleCost?.TryGetValue(x.Id, out var c) == true ? c : null)).ToList();
    }

    public sealed record ProductAgg(Guid ProductId, string Name, decimal Quantity, decimal NetSales, decimal NetExVat, decimal? Cost);
}
