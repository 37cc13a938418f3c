/*
 * Lists the kitchen lines still waiting to be handled on open or partially paid orders, optionally
 * for one station, and maps each one for the kitchen screen. It also reports when the latest
 * fiscal Z report was taken. Both queries read without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    /// <summary>
    /// A null, blank or "-" station returns lines for every station.
    /// </summary>
    public async Task<IReadOnlyList<KitchenLineDto>> GetKitchenQueueAsync(string? station, CancellationToken ct)
    {
        // The join to the order lets the order's status filter lines: only lines sent to the
        // kitchen, preparing or ready, on orders still open or partially paid.
        var query = db.OrderLines.AsNoTracking()
            .Include(l => l.Modifiers)
            .Join(db.Orders.AsNoTracking(), l => l.OrderId, o => o.Id, (l, o) => new { l, o })
            .Where(x => (x.o.Status == OrderStatus.Open || x.o.Status == OrderStatus.PartiallyPaid)
                        && (x.l.Status == LineStatus.Preparing || x.l.Status == LineStatus.Ready
                        || x.l.Status == LineStatus.SentToKitchen));
        if (!string.IsNullOrWhiteSpace(station) && station != "-")
            query = query.Where(x => x.l.KitchenStation == station);
        // Oldest SentAt comes first and the result stops at 500 rows, so in a larger backlog the
        // newest lines are left out.
        var rows = await query.Select(x => new { x.l, x.o.OrderNo, x.o.TableName, x.o.Type, x.o.WaiterName, x.o.Note, x.o.WaiterUserId })
            .OrderBy(r => r.l.SentAt).Take(500).ToListAsync(ct);
        // Order fields are passed separately because the query projects only the columns the
        // kitchen view needs.
        return rows.Select(r => KitchenLineFromLine(r.l, r.OrderNo, r.TableName, r.Type, r.WaiterName, r.Note, r.WaiterUserId)).ToList();
    }

    /// <summary>A kitchen line as the kitchen screen shows it, with its order's number, table and waiter.</summary>
    private static KitchenLineDto KitchenLineFromLine(OrderLine l, int orderNo, string? tableName, OrderType type,
        string? waiterName, string? orderNote, Guid waiterUserId)
        => new(l.OrderId, orderNo, tableName ?? string.Empty, type, l.Id, l.ProductName, l.PortionName, l.Quantity,
            l.Modifiers.Select(m => m.Name).ToList(), l.Note, l.KitchenStation, l.Status, l.SentAt, waiterName ?? string.Empty,
            KitchenModifiers(l), l.GuestNo, orderNote, waiterUserId == Guid.Empty ? null : waiterUserId);

    /// <summary>
    /// The cast to a nullable type makes MaxAsync return null when no Z report exists, instead of
    /// throwing on an empty set.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastFiscalZReportTakenAtAsync(CancellationToken ct)
        => await db.FiscalReports
            .AsNoTracking()
            .Where(r => r.IsZReport)
            .MaxAsync(r => (DateTimeOffset?)r.TakenAt, ct);
}
