using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    /// <summary>
    /// Applies <paramref name="change"/> to the reservation at the context's
    /// clock. When a kitchen cancel notice is supplied, a pre-order that was
    /// not transferred is reset (sent to the kitchen) or has its lines cleared
    /// (not yet sent).
    /// </summary>
    public async Task<PreOrderTicket?> UpdateAsync(Guid id, Action<Reservation, DateTimeOffset> change, CancellationToken ct, OpContext? context = null, string? kitchenCancelNotice = null)
    {
        var ctx = context ?? OpContext.System(Now);
        var item = await db.Reservations.FirstOrDefaultAsync(x => x.Id == id, ct)
                   ?? throw new NotFoundException("Reservation", id);
        change(item, ctx.Now);

        PreOrderTicket? ticket = null;
        if (kitchenCancelNotice != null)
        {
            var preOrder = await db.ReservationPreOrders
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.ReservationId == id, ct);
            if (preOrder is { IsTransferred: false })
            {
                // A pre-order already sent to the kitchen gets a cancel ticket built from its
                // current lines before the sent mark is reset, so the ticket still reflects what
                // the kitchen received.
                if (preOrder.KitchenTicketSentAt.HasValue)
                {
                    var tableLabel = await TableNameAsync(item.TableId, ct);
                    ticket = PreOrderService.Ticket(preOrder, item, tableLabel, false);
                    preOrder.ResetKitchenSent();
                }
                else
                {
                    // An unsent pre-order has nothing for the kitchen to cancel, so only its lines
                    // are removed.
                    if (preOrder.Lines.Count > 0)
                        PreOrderLineCleanup.Clear(db, preOrder);
                }
            }
        }

        // One save commits the reservation change, the reset or the line removal together, so a
        // failure leaves none of them applied.
        await db.SaveChangesAsync(ct);
        return ticket;
    }

    /// <summary>
    /// Reservations whose window overlaps <paramref name="at"/>, optionally
    /// limited to one table and leaving out <paramref name="excludeId"/>.
    /// </summary>
    public async Task<IReadOnlyList<Reservation>> GetWaitingNearAsync(
        Guid? tableId, DateTimeOffset at, ReservationSettings settings, Guid? excludeId, CancellationToken ct)
    {
        // A candidate can only overlap when it starts within `DurationMinutes`
        // of `at` on either side.
        var dur = TimeSpan.FromMinutes(settings.DurationMinutes);
        var lo = at - dur;
        var hi = at + dur;
        // Both bounds are exclusive: a reservation starting exactly one duration before or after
        // `at` is left out.
        var q = db.Reservations.AsNoTracking().Where(x => x.ReservedFor > lo && x.ReservedFor < hi);
        if (tableId.HasValue) q = q.Where(x => x.TableId == tableId.Value);
        // A null excludeId keeps every row; the comparison runs in the query, so no row is dropped
        // when nothing is excluded.
        q = q.Where(x => excludeId == null || x.Id != excludeId);
        var rows = await q.ToListAsync(ct);
        // Exact overlap test on the prefiltered rows.
        return rows
            .Where(x => ReservationRules.Overlaps(at, x.ReservedFor, settings.DurationMinutes))
            .ToList();
    }

    /// <summary>
    /// Links <paramref name="dto"/> to the order its pre-order was transferred
    /// to, or else to the table's current order as a pending transfer.
    /// </summary>
    private async Task<ReservationDto> WithOrderLinkAsync(Guid id, Guid tableId, ReservationDto dto, CancellationToken ct)
    {
        // With no pre-order row this yields null, and the table's open order is used instead.
        var transferredOrderId = await db.ReservationPreOrders.AsNoTracking()
            .Where(x => x.ReservationId == id)
            .Select(x => x.TransferredOrderId)
            .FirstOrDefaultAsync(ct);
        // A transferred pre-order wins over the table's open order, and no transfer is pending.
        if (transferredOrderId.HasValue)
            return dto with { OrderId = transferredOrderId.Value, PreOrderTransferPending = false };

        var currentOrderId = await db.Tables.AsNoTracking()
            .Where(x => x.Id == tableId)
            .Select(x => x.CurrentOrderId)
            .FirstOrDefaultAsync(ct);
        // With no open order on the table (or no such table), the dto carries the no-open-order
        // note instead of a pending order.
        if (!currentOrderId.HasValue)
            return WithPreOrderTransferFailure(dto, NoOpenOrderNote, true);

        return dto with { PendingTransferOrderId = currentOrderId.Value };
    }
}
