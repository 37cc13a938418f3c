using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Printing.Shared;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Orders;
using Galvotec.Pos.Server.Orders.Payments;
using Galvotec.Pos.Server.Printing;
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
public async Task<IReadOnlyList<SetMenuDto>> GetSetMenusAsync(bool includeInactive, CancellationToken ct)
{
// Inactive menus are filtered out unless includeInactive is set.
var menus = await _db.SetMenus.AsNoTracking()
.Include(x => x.Items)
.Where(x => includeInactive || x.IsActive)
.OrderBy(x => x.Name)
.ToListAsync(ct);
var products = await LoadProductsAsync(menus.SelectMany(m => m.Items.Select(i => i.ProductId)), ct);
return menus.Select(m => new SetMenuDto(
m.Id,
m.Name,
m.Description,
m.MenuPrice,
m.PosDevicePrice,
m.VatId,
m.IsActive,
m.Items.OrderBy(i => i.SortOrder).ThenBy(i => i.Name).Select(i =>
{
// A product missing from the lookup leaves p null, so the item still appears with null name and
// code.
products.TryGetValue(i.ProductId, out var p);
return new SetMenuItemDto(i.Id, i.ProductId, p?.Name, p?.Code, i.Quantity, i.SortOrder);
}).ToList())).ToList();
}
/// <summary>
/// True only when the pre-order was transferred and that order still exists as Open or Locked; no
/// transfer, a deleted order or any other status gives false.
/// </summary>
private async Task<bool> CheckTransferredOrderAsync(ReservationPreOrder po, CancellationToken ct)
{
if (po.TransferredOrderId is not { } orderId)
return false;
return await _db.Orders.AsNoTracking().AnyAsync(x =>
x.Id == orderId
&& (x.Status == OrderStatus.Open || x.Status == OrderStatus.Locked), ct);
}
/// <summary>
/// Payment work needs the session with its movements tracked, so the found session is reloaded
/// rather than used as returned; a missing session throws instead of returning null.
/// </summary>
private async Task<CashRegisterSession> GetPaymentSessionAsync(OpContext ctx, CancellationToken ct)
{
var found = await _cashSessions.FindOrAutoOpenForPaymentAsync(ctx, ct)
?? throw new DomainException("Kasa oturumu bulunamadi.");
return await _db.CashRegisterSessions
.Include(x => x.Movements)
.FirstAsync(x => x.Id == found.Id, ct);
}
}
