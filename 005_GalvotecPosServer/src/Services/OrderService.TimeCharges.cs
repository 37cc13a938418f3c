using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class OrderService
{
    private async Task<IReadOnlyList<KitchenTicketEvent>?> ApplyTimeChargeAsync(
        Order order, TimeChargeRequest request, OpContext ctx, CancellationToken ct)
        {
            switch (request.Action)
            {
                case TimeChargeAction.Start:
                {
                    var table = order.TableId is { } tid
                        ? await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
                        : null;
                    var area = table is null ? null : await db.Areas.AsNoTracking().FirstOrDefaultAsync(a => a.Id == table.AreaId, ct);
                    var charge = table is null ? null : area?.TimeChargeFor(table);
                    // A null charge covers every failed lookup: no table on the order, a table or
                    // area that no longer exists, or an area that does not bill by time. Table
                    // rental must also be on.
                    if (charge is null || !await TableRentFeature.EnabledAsync(db, ct))
                        throw new DomainException("A lesson needs tables — enable Table management first");
                    await StartRentTimerAsync(order, charge, ctx, ct);
                    break;
                }
                // Order-level clocks pause/resume with no line id — the charges are found by order and kind.
                case TimeChargeAction.Pause:  order.PauseTimeCharge(ResolveTimeChargeLine(order, request.LineId, true), ctx); break;
                // Passes false so a line without an open charge can still be found and resumed.
                case TimeChargeAction.Resume: order.ResumeTimeCharge(ResolveTimeChargeLine(order, request.LineId, false), ctx); break;
                case TimeChargeAction.Stop:   order.StopTimeCharge(ResolveTimeChargeLine(order, request.LineId, true), ctx); break;
                case TimeChargeAction.AdjustStart:
                {
                    var t = request.StartedAt ?? throw new DomainException("Start time is required");
                    order.AdjustTimeChargeStart(ResolveTimeChargeLine(order, request.LineId, false), t, request.Reason, ctx);
                    break;
                }
                default: throw new DomainException("Unknown time-charge action");
            }
            // No kitchen tickets come from time-charge actions, so nothing is sent.
            return null;
        }

    /// <summary>
    /// Picks a time-charge line that is not voided; with openOnly, only lines with an open charge
    /// count. A given line id that is not among these throws rather than falling back, and with no
    /// id the first open charge is used, else the first match in line order.
    /// </summary>
    static OrderLine ResolveTimeChargeLine(Order order, Guid? lineId, bool openOnly)
    {
        var lines = order.Lines.Where(l => l.IsTimeCharge && !l.IsVoided && (!openOnly || l.HasOpenTimeCharge)).ToArray();
        var line = lineId is { } id ? lines.FirstOrDefault(l => l.Id == id) : lines.FirstOrDefault(l => l.HasOpenTimeCharge) ?? lines.FirstOrDefault();
        return line ?? throw new DomainException("Time charge is not available on this order");
    }
}
