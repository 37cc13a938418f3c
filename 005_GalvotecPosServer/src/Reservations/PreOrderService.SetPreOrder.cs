using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// The pre-order / kitchen-lead flow on a reservation: set a reservation's
/// food menu + kitchen lead and the lines the kitchen should prepare.
/// </summary>
public sealed partial class PreOrderService
{
    /// <summary>
    /// Set the food menu + kitchen lead for a booking. The whole order
    /// plan is rebuilt from the request.
    /// </summary>
    public async Task<(Reservation Reservation, ReservationPreOrder PreOrder,
        Table? Table, PreOrderTicket? Ticket, bool IsReplacement)> SetPreOrderAsync(
        Guid reservationId,
        ReservationPreOrderRequest req,
        OpContext ctx,
        CancellationToken ct)
    {
        var reservation = await _db.Reservations.FirstOrDefaultAsync(r => r.Id == reservationId, ct)
            ?? throw new NotFoundException("Reservation", reservationId);
        if (reservation.Status != ReservationStatus.Booked)
        {
            throw new DomainException(
                "Arrived and cancelled reservations no longer change their pre-order.");
        }

        // Lines are included because Replace rebuilds them and the signature is computed over
        // them.
        var pre = await _db.ReservationPreOrders.Include(p => p.Lines)
                .FirstOrDefaultAsync(p => p.ReservationId == reservationId, ct);
        // The first call for a booking creates the pre-order; later calls update that same row.
        if (pre is null)
        {
            pre = new ReservationPreOrder(reservationId, ctx.Now);
            _db.ReservationPreOrders.Add(pre);
        }

        if (pre.IsTransferred)
        {
            throw new DomainException(
                "This pre-order already went through to the table's order.");
        }
        if (pre.KitchenTicketSentAt is not null)
        {
            // The ticket has already been sent to the kitchen — changing
            // the order now changes something the cook station must hear
            // about, so only an OrdersMutate user may replace it.
            ctx.Require(Permission.OrderCreate);
        }
        SetMenu? setMenu = null;
        if (req.SetMenuId is { } sid)
        {
            setMenu = await _db.SetMenus.AsNoTracking().FirstOrDefaultAsync(m => m.Id == sid, ct)
                ?? throw new NotFoundException("Set menu", sid);
        }
        else if (req.Lines.Any(l => l.FromSetMenu))
        {
            throw new DomainException(
                "Choose a set menu before marking the ordered courses complete.",
                "appMessages:preOrders.menuRequired");
        }
        var table = reservation.TableId is { } tid
            ? await _db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
            : null;

        var lines = await BuildLinesAsync(req.Lines, setMenu, ct);
        // The ticket is built from the state before Replace, while the sent timestamp is still
        // set.
        var ticket = pre.KitchenTicketSentAt is not null
            ? Ticket(pre, reservation, table?.Name, false)
            : null;
        // Capture the signature before Replace so the comparison below sees the old plan against
        // the rebuilt one.
        var previousTicketSignature = pre.KitchenSignature();
        pre.Replace(setMenu, req.KitchenLeadMinutes, req.Note, lines,
            reservation.PartySize, ctx.Now);
        // A replacement is flagged only when a ticket had already gone to the kitchen and the
        // kitchen-relevant signature changed; ResetKitchenSent runs last, so it is skipped unless
        // both hold.
        var isReplacement = ticket is not null
            && pre.KitchenSignature() != previousTicketSignature && pre.ResetKitchenSent();
        // An empty order never marks a prep ticket as printed, even if one was requested.
        if (req.PrintPrepTicket && pre.Lines.Count > 0)
        {
            pre.MarkPrepTicketPrinted(ctx.Now);
        }
        // Everything above is saved together in this one call.
        await _db.SaveChangesAsync(ct);

        return (reservation, pre, table, ticket, isReplacement);
    }
}
