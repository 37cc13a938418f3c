/*
 * Builds per-staff executive totals for a date range by running several grouped database queries
 * and merging them in memory by user id. Sales, guests and order counts come from closed orders
 * grouped by waiter. Comps, line discounts, order discounts and voids are each credited to the
 * user recorded on the line or order, or to the order's waiter when none is recorded. Voids are
 * read from orders of any status, while every other figure uses closed orders only.
 */
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    /// <summary>Zbirke po konobaru za zatvorene račune: broj računa,
    /// gosti, neto promet, gratis stavke, storno i popust (na nivou
    /// stavke i srazmerno na nivou računa).</summary>
    public async Task<Dictionary<Guid, StaffTotals>> StaffTotalsAsync(
        ExecReportFilter f, DateOnly from, DateOnly to, bool includeTrial, CancellationToken ct = default)
    {
        IQueryable<Order> closed = ExecOrderFilter.ClosedOrders(_db, f, from, to, includeTrial);
        Guid? categoryId = f.CategoryId;

        // Flattens orders into order-line pairs without voided lines. When a category is selected,
        // it keeps only lines whose product belongs to it, using an existence subquery.
        IQueryable<OrderWithLine> Lines(IQueryable<Order> orders)
        {
            IQueryable<OrderWithLine> rows = orders
                .SelectMany(o => o.Lines, (o, l) => new OrderWithLine { O = o, L = l })
                .Where(x => x.L.Status != LineStatus.Voided);
            if (categoryId.HasValue)
            {
                Guid c = categoryId.Value;
                rows = rows.Where(x => _db.Products.Any(p => p.Id == x.L.ProductId
                    && p.CategoryId == c));
            }
            return rows;
        }

        // These counts, guest totals and net amounts are never category-filtered. The name is
        // taken with Max, so one value is chosen per waiter even if orders carry different names.
        var waiters = await closed
            .GroupBy(o => o.WaiterUserId)
            .Select(g => new
            {
                Key = g.Key,
                Name = g.Max(o => o.WaiterName),
                Orders = g.Count(),
                Guests = g.Sum(o => o.GuestCount),
                Net = g.Sum(o => o.TotalAmount)
            })
            .ToListAsync(ct);

        // Kategorijska selekcija: neto promet srazmerno udelu stavki
        // kategorije u računu.
        Dictionary<Guid, decimal>? categoryNet = null;
        if (categoryId.HasValue)
        {
            // Each line gets its share of the order's final amount. For example, a 200 line on an
            // order with subtotal 1000 and total 900 contributes 200*900/1000 = 180. Orders with a
            // zero subtotal contribute 0.
            categoryNet = await Lines(closed)
                .GroupBy(x => x.O.WaiterUserId)
                .Select(g => new
                {
                    Key = g.Key,
                    Net = g.Sum(x => x.O.Subtotal > 0m
                        ? x.L.TotalAmount * x.O.TotalAmount / x.O.Subtotal
                        : 0m)
                })
                .ToDictionaryAsync(x => x.Key, x => x.Net, ct);
        }

        // COALESCE konobar: ko je odobrio gratis, fallback na vlasnika
        // računa.
        var comps = await Lines(closed)
            .Where(x => x.L.IsComplimentary)
            .GroupBy(x => x.L.CompByUserId ?? x.O.WaiterUserId)
            .Select(g => new { Key = g.Key, Count = g.Count(), Total = g.Sum(x => x.L.DiscountAmount) })
            .ToListAsync(ct);

        // Complimentary lines are excluded here, so a comp is never also counted as a discount.
        var lineDiscounts = await Lines(closed)
            .Where(x => !x.L.IsComplimentary && x.L.DiscountAmount > 0m)
            .GroupBy(x => x.L.DiscountByUserId ?? x.O.WaiterUserId)
            .Select(g => new { Key = g.Key, Total = g.Sum(x => x.L.DiscountAmount) })
            .ToListAsync(ct);

        // Popust na nivou računa raspoređen srazmerno iznosu stavke.
        var orderDiscounts = await Lines(closed)
            .Where(x => x.O.DiscountAmount > 0m && x.O.Subtotal > 0m)
            .GroupBy(x => x.O.DiscountByUserId ?? x.O.WaiterUserId)
            .Select(g => new
            {
                Key = g.Key,
                Total = g.Sum(x => x.L.TotalAmount * x.O.DiscountAmount / x.O.Subtotal)
            })
            .ToListAsync(ct);

        // Voided lines are read from orders of any status, not just closed ones, so a void on an
        // unclosed order still counts.
        IQueryable<OrderWithLine> voided = ExecSalesData.AnyStatusOrders(_db, f, from, to, includeTrial)
            .SelectMany(o => o.Lines, (o, l) => new { o, l })
            .Where(x => x.l.Status == LineStatus.Voided)
            .Select(x => new OrderWithLine { O = x.o, L = x.l });
        if (categoryId.HasValue)
        {
            Guid vc = categoryId.GetValueOrDefault();
            voided = voided.Where(x => _db.Products.Any((Product p) => p.Id == x.L.ProductId
                && p.CategoryId == vc));
        }
        // The void total sums each line's gross amount.
        var voids = await voided
            .GroupBy(x => x.L.VoidedByUserId ?? x.O.WaiterUserId)
            .Select(g => new { Key = g.Key, Count = g.Count(), Total = g.Sum(x => x.L.GrossAmount) })
            .ToListAsync(ct);

        // The key union means a user who only approved comps, discounts or voids still gets an
        // entry, with a null name and zero orders.
        IEnumerable<Guid> ids = waiters.Select(x => x.Key)
            .Concat(comps.Select(x => x.Key))
            .Concat(lineDiscounts.Select(x => x.Key))
            .Concat(orderDiscounts.Select(x => x.Key))
            .Concat(voids.Select(x => x.Key))
            .Distinct();

        var result = new Dictionary<Guid, StaffTotals>();
        foreach (Guid id in ids)
        {
            var w = waiters.FirstOrDefault(x => x.Key == id);
            var comp = comps.FirstOrDefault(x => x.Key == id);
            var v = voids.FirstOrDefault(x => x.Key == id);
            // With a category selected, a user absent from the category totals gets 0 rather than
            // their unfiltered net.
            decimal net = categoryNet != null
                ? MoneyMath.Round(categoryNet.GetValueOrDefault(id))
                : w?.Net ?? 0m;
            // Only the order-level part is rounded here. Line discounts are summed as stored.
            decimal discount = (lineDiscounts.FirstOrDefault(x => x.Key == id)?.Total ?? 0m)
                + MoneyMath.Round(orderDiscounts.FirstOrDefault(x => x.Key == id)?.Total ?? 0m);
            result[id] = new StaffTotals(
                id,
                w?.Name,
                w?.Orders ?? 0,
                w?.Guests ?? 0,
                net,
                comp?.Total ?? 0m,
                comp?.Count ?? 0,
                v?.Total ?? 0m,
                v?.Count ?? 0,
                discount);
        }
        return result;
    }
}
