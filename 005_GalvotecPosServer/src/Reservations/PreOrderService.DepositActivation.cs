/*
 * Takes a cash deposit on a booked reservation's pre-order and later deletes that pre-order on
 * activation. TakeDeposit finds or creates the pre-order, records the deposit on it and as a
 * cash-session movement, logs a security event and saves once. Activate refuses pre-orders that
 * are transferred or still hold a deposit, and builds a ticket only when a kitchen ticket was
 * already sent.
 */
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Floor;
using Microsoft.EntityFrameworkCore;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;
namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
   public async Task<(Core.Floor.Reservation reservation, ReservationPreOrder pre)> TakeDeposit(
        OpContext ctx, Guid reservationId, DepositRequest? req, CancellationToken ct = default)
    {
        var r = await _db.Reservations.FirstOrDefaultAsync(x => x.Id == reservationId, ct)
                ?? throw new NotFoundException("Rezervasyon", reservationId);

        if (r.Status != ReservationStatus.Booked)
        {
            throw new DomainException("Depozit yalnız taslak rezervasyonların dolum şartlanındır.");
        }

        var cash = await GetPaymentSessionAsync(ctx, ct);

        var pre = await _db.ReservationPreOrders
                      .Include(px => px.Lines)
                      .FirstOrDefaultAsync(px => px.ReservationId == reservationId, ct)
                  ?? (_db.ReservationPreOrders.Add(new ReservationPreOrder(reservationId, ctx.Now))).Entity;

       pre.TakeDeposit(req!.Amount, DepositMethod.Cash, ctx.UserName, cash.Id, ctx.Now);
        // Uses the amount the pre-order stored, so the cash movement matches the pre-order's
        // deposit.
        cash.AddReservationDepositMovement(CashMovementType.In, pre.DepositAmount,
            $"Rezervasyon kapora — {r.CustomerName} ({r.ReservedFor.ToLocalTime():G})", r.Id, ctx);

        _db.AddSecurityEvent("ReservationDepositTaken", "Reservation", r.Id.ToString(), new { pre.DepositAmount });

        // One save writes the pre-order, cash movement and security event together.
        await _db.SaveChangesAsync(ct);
        return (r, pre);
    }

 public async Task<PreOrderTicket?> Activate(OpContext ctx, Guid reservationId, CancellationToken ct = default)
{
    var pre = await _db.ReservationPreOrders.Include(px => px.Lines)
                  .FirstOrDefaultAsync(px => px.ReservationId == reservationId, ct);
    if (pre == null)
    {
        // A null result means the reservation had no pre-order, and nothing is deleted.
        return null;
    }
    if (pre.IsTransferred)
    {
        throw new DomainException("On siparis basa aktarilmis.");
    }
    if (pre.HasDeposit)
    {
        throw new DomainException("...The řvelledor depozitoyu do²urulanarak devredilebiliniz.", "Depozito");
    }

    PreOrderTicket? ticket = null;
    if (pre.KitchenTicketSentAt != null)
    {
        // The OrderCreate permission is checked only when a ticket will be returned.
        ctx.Require(Permission.OrderCreate);
        var reservation = await _db.Reservations.AsNoTracking().FirstAsync(row => row.Id == reservationId, ct);
        var tableId = reservation.TableId;
        string? name = null;
        if (tableId.HasValue)
        {
            var tid = tableId.Value;
            // The name stays null when the reservation has no table or no table row matches.
            name = await _db.Tables.AsNoTracking().Where(table => table.Id == tid).Select(table => table.Name).FirstOrDefaultAsync(ct);
        }
        ticket = Ticket(pre, reservation, name, false);
    }

    _db.ReservationPreOrders.Remove(pre);
    await _db.SaveChangesAsync(ct);
    return ticket;
}


}
