/*
 * Builds the extended product sales report by summing order lines of closed orders and of
 * cancelled orders that were not merged, grouped per product, business date, complimentary flag
 * and voided state. It then adds negative rows for fiscal returns dated in the period. The
 * optional filters run in SQL for order lines and again in memory for return lines. Category ids
 * and names come from the current catalog, including rows hidden by query filters. All facts are
 * passed to ProductSalesReportBuilder.Build.
 */
using System.Linq.Expressions;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Agregira izveštaje iz baze.
/// </summary>
public sealed partial class ReportService
{
    public async Task<ProductSalesReportDto> ProductSalesAsync(ProductSalesQuery query, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Queries that are not extended go to the other overload with only From and To, so none of
        // the filters below apply to them.
        if (!query.IsExtended)
            return await ProductSalesAsync(query.From, query.To, ct);

        var (f, t) = await ResolveRangeAsync(query.To, query.From, 365, ct);
        // Trial sales are included only while the current license is a trial.
        var includeTrial = _license.Current.IsTrial;

        var q = _db.OrderLines.AsNoTracking()
            .Join(_db.Orders.AsNoTracking(), l => l.OrderId, o => o.Id, (l, o) => new { l, o })
            .Where(x => x.o.BusinessDate >= f && x.o.BusinessDate <= t
                        && (includeTrial || !x.o.IsTrialSale)
                        && (x.o.Status == OrderStatus.Closed || (x.o.Status == OrderStatus.Cancelled && x.o.MergedIntoOrderId == null)))
            .Select(x => new { Line = x.l, Order = x.o });

        if (query.CategoryId is { } cat)
            q = q.Where(x => _db.Products.Any(p => p.Id == x.Line.ProductId && p.CategoryId == cat));
        if (query.Search?.Trim() is { Length: > 0 } s)
        {
            // Escapes [, % and _ as bracket classes so user text matches literally in LIKE. [ is
            // replaced first so the brackets added for % and _ are not escaped again. For example
            // "50%" becomes "%50[%]%".
            var pattern = "%" + s.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
            q = q.Where(x => EF.Functions.Like(x.Line.ProductName, pattern));
        }
        if (query.UserId is { } uid)
            q = q.Where(x => x.Order.WaiterUserId == uid);
        if (query.OrderType is { } ot)
        {
            // The filter compares the numeric values of the query's order type and the stored
            // order type, so it depends on the two enums sharing underlying values.
            var coreType = (int)ot;
            q = q.Where(x => (int)x.Order.Type == coreType);
        }

        if (query.AreaId is { } aid)
        {
            q = q.Where(x => _db.Tables.Any(tb => tb.Id == x.Order.TableId && tb.AreaId == aid));
        }

        var rows = await q.GroupBy(x => new
        {
            x.Line.ProductId,
            x.Line.ProductName,
            x.Order.BusinessDate,
            x.Line.IsComplimentary,
            Voided = x.Line.Status == LineStatus.Voided,
            Sold = x.Order.Status == OrderStatus.Closed,
        })
        .Select(g => new
        {
            g.Key.ProductId,
            g.Key.ProductName,
            g.Key.BusinessDate,
            g.Key.IsComplimentary,
            g.Key.Voided,
            g.Key.Sold,
            Quantity = g.Sum(x => x.Line.Quantity),
            Amount = g.Sum(x => x.Line.TotalAmount),
        })
        .ToListAsync(ct);

        // Stabilan CategoryId po proizvodu i CategoryName iz trenutnog kataloga.
        var categoryNames = await _db.Categories.AsNoTracking().IgnoreQueryFilters()
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // IgnoreQueryFilters lets products and categories hidden by global filters still resolve
        // for past sales.
        var productCategory = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Select(p => new { p.Id, p.CategoryId })
            .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);

        // Groups that are neither voided nor sold (unvoided lines of cancelled orders) are
        // dropped, and the sign depends only on Sold. A voided group from a cancelled order with
        // quantity 3 and amount 450 becomes -3 and -450, with 450 as voided complimentary if it
        // was complimentary.
        var facts = rows
            .Where(r => r.Voided || r.Sold)
            .Select(r => new ProductSalesFact(
                r.ProductId,
                r.ProductName,
                productCategory.TryGetValue(r.ProductId, out var c) ? c : null,
                null,   // CategoryName se popunjava u drugom prolazu ispod.
                r.BusinessDate,
                r.Sold ? r.Quantity : -r.Quantity,
                r.Sold ? r.Amount : -r.Amount,
                r.IsComplimentary && r.Sold ? r.Amount : 0m,
                r.IsComplimentary && r.Voided ? r.Amount : 0m))
            .ToList();

        // Popuni CategoryName iz današnjeg kataloga.
        var facts2 = facts.Select(f => f.CategoryId is not null && categoryNames.TryGetValue(f.CategoryId.Value, out var cn)
            ? f with { CategoryName = cn }
            : f).ToList();

        // Storno — izvršeni povraćaj (FiscalReturn → original).
        // Returns are picked by their own business date, not the original order's date, so a
        // return is counted on the day it was made.
        var fret = await _db.FiscalReturns.AsNoTracking()
            .Where(r => r.BusinessDate >= f && r.BusinessDate <= t)
            .ToListAsync(ct);
        // The area's table ids are loaded once so return orders can be filtered in memory. The set
        // is null when no area filter is given.
        var _areaTableIds = query.AreaId is { } aid3
            ? (await _db.Tables.AsNoTracking().Where(t3 => t3.AreaId == aid3).Select(t3 => t3.Id).ToListAsync(ct)).ToHashSet()
            : null;
        if (fret.Count > 0)
        {
            var rIds = fret.Select(r => r.OrderId).Distinct().ToList();
            // Lines and payments are loaded with split queries for ToReportReturn. Trial orders
            // are left out, and their returns are skipped by the ContainsKey check below.
            var rOrders = await _db.Orders.AsNoTracking()
                .Include(o => o.Lines).Include(o => o.Payments)
                .Where(o => rIds.Contains(o.Id) && (includeTrial || !o.IsTrialSale))
                .AsSplitQuery()
                .ToDictionaryAsync(o => o.Id, ct);
            var search = query.Search?.Trim();
            foreach (var r in fret.Where(r => rOrders.ContainsKey(r.OrderId)))
            {
                var o = rOrders[r.OrderId];
                if (query.UserId is { } uid2 && o.WaiterUserId != uid2) continue;
                if (query.OrderType is { } ot3 && (int)o.Type != (int)ot3) continue;
                // Orders with no table never match an area filter.
                if (_areaTableIds is not null && (o.TableId is null || !_areaTableIds.Contains(o.TableId.Value))) continue;
                // Each line of the converted return becomes a negative fact on the return's own
                // business date, with both complimentary amounts set to zero.
                var ordAdj = ToReportReturn(r, o);
                foreach (var l in ordAdj.Lines)
                {
                    var productCategoryIn = productCategory.TryGetValue(l.ProductId, out var cc) ? cc : (Guid?)null;
                    if (query.CategoryId is { } catF && productCategoryIn != catF) continue;
                    // The search runs in memory as a case-insensitive substring match in the
                    // current culture, with no LIKE escaping.
                    if (search is { Length: > 0 } srch && !l.ProductName.Contains(srch, StringComparison.CurrentCultureIgnoreCase)) continue;
                    var catNameIn = productCategoryIn is { } pcId && categoryNames.TryGetValue(pcId, out var pcn) ? pcn : null;
                    facts2.Add(new ProductSalesFact(
                        l.ProductId, l.ProductName,
                        productCategoryIn, catNameIn,
                        r.BusinessDate,
                        -l.Quantity, -l.Amount,
                        0m, 0m));
                }
            }
        }

        // The range passed on is the resolved one, not the raw query dates.
        return ProductSalesReportBuilder.Build(f, t, facts2, query);
    }
}
