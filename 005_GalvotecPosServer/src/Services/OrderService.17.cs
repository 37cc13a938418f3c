using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    public async Task<IReadOnlyList<KitchenLineDto>> GetKitchenQueueAsync(string? station, CancellationToken ct)
    {
        var query = _db.OrderLines.AsNoTracking()
            .Include(l => l.Modifiers)
            .Join(_db.Orders.AsNoTracking(), l => l.OrderId, o => o.Id, (l, o) => new { l, o })
            .Where(x => (x.o.Status == OrderStatus.Confirmed || x.o.Status == OrderStatus.Preparing)
                        && (x.l.Status == OrderLineStatus.Preparing || x.l.Status == OrderLineStatus.Ready
                        || x.l.Status == OrderLineStatus.Sent));
        // A blank station or "-" means every station, so no station filter is applied.
        if (!string.IsNullOrWhiteSpace(station) && station != "-")
            query = query.Where(x => x.l.KitchenStation == station);
        var rows = await query.Select(x => new { x.l, x.o.OrderNo, x.o.TableName, x.o.Type, x.o.WaiterName, x.o.Note, x.o.WaiterUserId })
            .OrderBy(r => r.l.SentAt).Take(500).ToListAsync(ct);
        return rows.Select(r => KitchenLineDto.FromLine(r.l, r.OrderNo, r.TableName, r.Type, r.WaiterName, r.Note, r.WaiterUserId)).ToList();
    }

    /// <summary>
    /// Returns null when no Z report exists; the nullable cast makes MaxAsync yield null on an
    /// empty set instead of throwing.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastFiscalZReportTakenAtAsync(CancellationToken ct)
        => await _db.FiscalReports
            .AsNoTracking()
            .Where(r => r.IsZReport)
            .MaxAsync(r => (DateTimeOffset?)r.TakenAt, ct);

    public async Task<PagedResult<OrderSummaryDto>> GetAsync(OrderQuery query, CancellationToken ct)
    {
        var q = _db.Orders.AsNoTracking().AsQueryable();
        if (query.Status.HasValue) q = q.Where(o => o.Status == query.Status.Value);
        if (query.Type.HasValue) q = q.Where(o => o.Type == query.Type.Value);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var search = query.Search.Trim();
            // Null fields become empty strings so one missing name does not null out the whole
            // concatenation and drop the order from a match.
            q = q.Where(o => EF.Functions.Like((o.TableName ?? string.Empty) + ' ' + (o.WaiterName ?? string.Empty) + ' ' + (o.Note ?? string.Empty), $"%{search}%"));
        }
        var projected = q.Select(o => new
        {
            o.Id,
            o.OrderNo,
            o.TableName,
            o.Type,
            o.Status,
            PriceIncludesVat = o.Payments.Any(p => p.FiscalReceiptId != null && p.IsFiscal),
            o.Total,
            OpenedAt = o.OpenedAt.DateTime,
            LineCount = o.Lines.Count
        });
        // The count is taken before paging, so it covers every filtered order rather than just
        // this page.
        var total = await projected.CountAsync(ct);
        var page = query.EffectivePage;
        var pageSize = query.EffectivePageSize;
        var items = await projected.OrderByDescending(o => o.OpenedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        return new PagedResult<OrderSummaryDto>(items.Select(o => new OrderSummaryDto(o.Id, o.OrderNo, o.TableName, o.Type, o.Status, o.PriceIncludesVat, o.Total, o.OpenedAt, o.LineCount)).ToList(), total, page, pageSize);
    }
}
