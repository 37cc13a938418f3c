/*
 * Updates a booked reservation and brings its preorder into line with the change. The ticket and
 * pending state are captured before the update, then compared with the new time, table and trimmed
 * slots, and everything is persisted in one SaveChangesAsync call.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    public async Task<(Reservation Reservation, ReservationPreOrder? PreOrder,
        PreOrderTicket? Ticket, bool Resent, bool WhenChanged,
        bool TableChanged)> UpdateAsync(
        Guid id, ReservationRequest r, OpContext ctx, CancellationToken ct)
    {
        Reservation? tmp = await db.Reservations.FirstOrDefaultAsync(
            e => e.Id == id, ct);
        if (tmp is null)
            throw new NotFoundException(nameof(Reservation), id);
        // Yakunlangan bronni tahrir qilish YO'Q (asl: STATUS = 0 WHERE).
        if (tmp.Status != ReservationStatus.Booked)
            throw new DomainException("reservation_not_editable");

        // Only a changed time has to be in the future, so a reservation whose unchanged time has
        // passed can still be edited.
        if (r.ReservedFor != tmp.ReservedFor)
            EnsureFuture(r.ReservedFor, ctx.Now);

        ReservationSettings settings = await GetSettingsAsync(ct);
        await EnsureTableValidAsync(r.TableId, id, r.ReservedFor, settings, ct);

        ReservationPreOrder? pre = await db.ReservationPreOrders
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.ReservationId == id, ct);

        // Built before Update so the ticket carries the old time and table; it stays null unless
        // the kitchen ticket was sent and not transferred.
        PreOrderTicket? ticket = pre is not null
            && pre.KitchenTicketSentAt is not null
            && !pre.IsTransferred
            ? PreOrderService.Ticket(pre, tmp, await TableNameAsync(tmp.TableId, ct), false)
            : null;
        bool pending = pre is not null
            && pre.KitchenTicketSentAt is null
            && !pre.IsTransferred
            && pre.Lines is { Count: > 0 };

        DateTimeOffset oldWhen = tmp.ReservedFor;
        Guid? oldTable = tmp.TableId;
        tmp.Update(r.TableId, r.CustomerName, r.Phone,
            r.PartySize, r.ReservedFor,
            r.LockLeadMinutes ?? tmp.LockLeadMinutes, r.Note, ctx.Now);
        // Any slot removed by the new party size counts as an order change below.
        int removed = pre?.TrimSlots(tmp.PartySize) ?? 0;

        bool whenChanged = tmp.ReservedFor != oldWhen;
        bool tableChanged = tmp.TableId != oldTable;
        bool orderChanged = whenChanged || removed > 0 || tableChanged;
        // Short-circuit keeps ResetKitchenSent from being called unless a sent ticket exists and
        // something changed.
        bool resent = ticket is not null && orderChanged
                      && pre!.ResetKitchenSent();

        // Pending and a sent ticket exclude each other, so unsent lines are cleared rather than
        // resent.
        if (pending && orderChanged)
            PreOrderLineCleanup.Clear(db, pre!);

        await db.SaveChangesAsync(ct);
        return (tmp, pre, ticket, resent, whenChanged, tableChanged);
    }
}
