using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Printing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class PreOrderService
{
public async Task<ReservationPreOrderDto?> GetForReservationAsync(Guid reservationId, CancellationToken ct)
{
var po = await _db.ReservationPreOrders.AsNoTracking()
.Include(x => x.Lines)
.FirstOrDefaultAsync(x => x.ReservationId == reservationId, ct);
if (po is null)
return null;
// FirstAsync throws if the pre-order exists but its reservation row does not.
var reservation = await _db.Reservations.AsNoTracking()
.FirstAsync(x => x.Id == reservationId, ct);
return ToDto(po, reservation, await CheckTransferredOrderAsync(po, ct));
}
// The set menu list is built once, by ListSetMenusAsync in PreOrderService.cs.
/// <summary>
/// True only when the pre-order was transferred and that order still exists as Open or PartiallyPaid; no
/// transfer, a deleted order or any other status gives false.
/// </summary>
private async Task<bool> CheckTransferredOrderAsync(ReservationPreOrder po, CancellationToken ct)
{
if (po.TransferredOrderId is not { } orderId)
return false;
return await _db.Orders.AsNoTracking().AnyAsync(x =>
x.Id == orderId
&& (x.Status == OrderStatus.Open || x.Status == OrderStatus.PartiallyPaid), ct);
}
/// <summary>
/// Payment work needs the session with its movements tracked, so the found session is reloaded
/// rather than used as returned; a missing session throws instead of returning null.
/// </summary>
private async Task<CashRegisterSession> GetPaymentSessionAsync(OpContext ctx, CancellationToken ct)
{
var found = await _cash.FindOrAutoOpenForPaymentAsync(ctx, ct)
?? throw new DomainException("Kasa oturumu bulunamadi.");
return await _db.CashRegisterSessions
.Include(x => x.Movements)
.FirstAsync(x => x.Id == found.Id, ct);
}
}
