/*
 * Builds one page of order summaries from a filtered query, together with the total row count.
 * When the requested status is Closed, the method uses its own path. For a given business date,
 * that list includes closed orders, orders fiscally cancelled that day, and orders from other days
 * that had a fiscal return that day. It sorts them by close time and attaches each order's
 * cancellation and return history. Other requests use plain filters and newest-opened-first
 * ordering.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;

using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    public async Task<PagedResult<OrderSummaryDto>> GetPagedAsync(OrderQuery query, CancellationToken ct)
    {
        var (page, size) = Paging.Normalize(query.Page, query.PageSize);
        var q = db.Orders.AsNoTracking().AsQueryable();

        // A closed request also skips the generic BusinessDate filter further down, because this
        // branch applies its own date logic.
        var closedList = query.Status == Galvotec.Pos.Contracts.OrderStatus.Closed;
        if (closedList)
        {
            // özelliğe göre kapalı olabilen iptal + iade edilen faturalar
            var cancelIds = query.BusinessDate is { } fd
                ? await db.FiscalCancellations.AsNoTracking().Where(f => f.BusinessDate == fd)
                    .Select(f => f.OrderId).Distinct().ToListAsync(ct)
                : [];
            var returnIds = query.BusinessDate is { } rd
                ? await db.FiscalReturns.AsNoTracking().Where(f => f.BusinessDate == rd)
                    .Select(f => f.OrderId).Distinct().ToListAsync(ct)
                : [];

            if (query.BusinessDate is { } day)
            {
                // A return recorded on this day can belong to an order from an earlier business
                // date. For example, an order from day 1 that is returned on day 3 is collected
                // here so it shows in the day 3 list.
                var otherDay = returnIds.Count == 0 ? [] : await db.Orders.AsNoTracking()
                    .Where(o => returnIds.Contains(o.Id) && o.BusinessDate != day)
                    .Select(o => o.Id).ToListAsync(ct);
                // Since && binds tighter than ||, the other-day ids pass without the date or
                // status test. The filters added later still apply to them.
                q = otherDay.Count == 0
                    ? q.Where(o => o.BusinessDate == day
                        && (o.Status == OrderStatus.Closed || cancelIds.Contains(o.Id)))
                    : q.Where(o => o.BusinessDate == day
                        && (o.Status == OrderStatus.Closed || cancelIds.Contains(o.Id))
                        || otherDay.Contains(o.Id));
            }
            else
            {
                q = q.Where(o => o.Status == OrderStatus.Closed);
            }
            // Orders whose ClosedAt is null drop out of this comparison.
            if (query.ClosedAfter is { } after) q = q.Where(o => o.ClosedAt > after);
        }
        else
        {
            // Both enums are cast to int, so the contract status and the entity status are
            // compared by numeric value.
            if (query.Status is { } st) q = q.Where(o => (int)o.Status == (int)st);
        }
        if (query.Type is { } ty) q = q.Where(o => (int)o.Type == (int)ty);
        if (query.BusinessDate is { } d && !closedList) q = q.Where(o => o.BusinessDate == d);
        if (query.TableId is { } tid) q = q.Where(o => o.TableId == tid);
        if (query.OpenOnly == true) q = q.Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid);
        if (query.FiscalRecoveryRequired is { } fr) q = q.Where(o => o.FiscalRecoveryRequired == fr);
        // Open and partially paid orders pass regardless of how old their business date is.
        if (query.MinBusinessDate is { } min) q = q.Where(o => o.BusinessDate >= min || o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid);

        // The count runs on the full filtered query before Skip/Take, so it reports all matches,
        // not just this page.
        var total = await q.CountAsync(ct);

        // Kapalı liste: kapanan (ClosedAt zamana göre) fatura en üstte.
        List<Order> page_items;
        if (closedList)
        {
            // Load keys only, then fetch the page rows and sort them in memory.
            var closedOrder = q
                .OrderByDescending(o => o.ClosedAt ?? o.OpenedAt)
                .ThenByDescending(o => o.BusinessDate)
                .ThenByDescending(o => o.OrderNo);
            // With page 3 and size 20, this skips 40 rows. Only the ids come back, in the SQL sort
            // order.
            var pageIds = await closedOrder.Skip((page - 1) * size).Take(size).Select(o => o.Id).ToListAsync(ct);
            // Fetching by id list does not keep that order, so the rows are sorted again in memory
            // with the same keys. Payments are loaded only on this path.
            page_items = pageIds.Count == 0 ? [] : (await db.Orders.AsNoTracking()
                    .Include(o => o.Payments).AsSplitQuery()
                    .Where(o => pageIds.Contains(o.Id))
                    .ToListAsync(ct))
                .OrderByDescending(o => o.ClosedAt ?? o.OpenedAt)
                .ThenByDescending(o => o.BusinessDate)
                .ThenByDescending(o => o.OrderNo).ToList();
        }
        else
        {
            page_items = await q.OrderByDescending(o => o.OpenedAt)
                .Skip((page - 1) * size).Take(size)
                .ToListAsync(ct);
        }

        var history = new Dictionary<Guid, List<FiscalCancellationDto>>();
        var returns = new Dictionary<Guid, List<FiscalReturnDto>>();
        // History lists are built only for closed pages. Ordering by At keeps each order's list in
        // time order.
        if (closedList && page_items.Count > 0)
        {
            var ids = page_items.Select(o => o.Id).ToList();
            var cancels = await db.FiscalCancellations.AsNoTracking()
                .Where(c => ids.Contains(c.OrderId)).OrderBy(c => c.At).ToListAsync(ct);
            history = cancels.GroupBy(c => c.OrderId)
                .ToDictionary(g => g.Key, g => g.Select(ToCancellationDto).ToList());
            var rets = await db.FiscalReturns.AsNoTracking()
                .Where(r => ids.Contains(r.OrderId)).OrderBy(r => r.At).ToListAsync(ct);
            returns = rets.GroupBy(r => r.OrderId)
                .ToDictionary(g => g.Key, g => g.Select(ToReturnDto).ToList());
        }

        return new PagedResult<OrderSummaryDto>(page_items.Select(o =>
        {
            // Orders with no entries get null lists, because TryGetValue leaves the out value at
            // its default.
            history.TryGetValue(o.Id, out var fc);
            returns.TryGetValue(o.Id, out var rt);
            return o.ToSummary(closedList, fc, rt);
        }).ToList(), page, size, total);
    }
}
