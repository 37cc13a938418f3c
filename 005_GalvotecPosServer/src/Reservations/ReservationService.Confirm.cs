/*
 * Confirms an arrived reservation by linking it to an order, then publishes the change and returns
 * the refreshed reservation. If the caller names an order, the reservation's pre-order is
 * transferred into it; otherwise a new order is opened on the chosen or reserved table.
 * TransitionCoreAsync is the shared path for other status changes: it checks permission, applies
 * the change inside DbConcurrency, reprints a cancel ticket for any pre-order, and publishes. Both
 * methods first create a session context and require ManageFloor.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Server.Concurrency;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
    {
        public async Task<ReservationDto> ConfirmAsync(
            Guid id,
            Guid? seatTableId,
            Guid? orderId,
            bool confirmOtherTable,
            CancellationToken ct)
        {
            // The operation name is passed to the session and to DbConcurrency in the new-order
            // branch. The existing-order branch always uses "reservation-confirm".
            var operation = seatTableId is null ? "reservation-confirm" : "reservation-confirm-existing";
            var ctx = await sessions.CreateAsync(operation, false, ct);
            ctx.Require(Permission.ManageFloor);

            var reservation = await db.Reservations.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct)
                ?? throw new NotFoundException("Rezervasyon bulunamadı.", id);
            // Only reservations in the Arrived state can be confirmed. Any other status is
            // rejected before any order is touched.
            if (reservation.Status != ReservationStatus.Arrived)
                throw new DomainException("Sadece bekleyen rezervasyon onaylanabilir.");
            // If the service provider is null or cannot resolve OrderService, confirmation fails
            // here, before any write.
            var orders = services?.GetRequiredService<OrderService>() ?? throw new InvalidOperationException("OrderService kullanılamıyor.");

            Guid createdOrderId;
            if (orderId is not null)
            {
                var given = orderId.Value;
                var existing = await db.Orders.AsNoTracking().Where(o => o.Id == given)
                    .Select(o => new { o.TableId, o.TableName, o.OrderNo })
                    .FirstOrDefaultAsync(ct)
                    ?? throw new NotFoundException("Sipariş bulunamadı.", given);
                // An order on a different table is refused unless confirmOtherTable is set. A null
                // table name is shown as "paket" in the detail text.
                if (existing.TableId != reservation.TableId && !confirmOtherTable)
                    throw new DomainException("Rezervasyon masasıyla sipariş masası aynı değil. Siparişi yine de onaylamak için açık seçim yapın.", $"Bu hesap farklı bir masaya ait (Sipariş #{existing.OrderNo} - {existing.TableName ?? "paket"}). Yine de onaylamak için açık seçim yapın.");
                // The pre-order transfer runs inside the concurrency wrapper, and the Id of the
                // order it returns becomes the result's OrderId.
                createdOrderId = (await DbConcurrency.WithAsync(db, "reservation-confirm", Logger, () => orders.TransferPreOrderToOrderAsync(reservation.Id, given, ct), ct)).Id;
            }
            else
            {
                // An explicit seatTableId takes precedence over the reservation's table. If both
                // are null, no query runs and table stays null.
                var table = (seatTableId ?? reservation.TableId) is { } tid
                    ? await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct)
                    : null;
                // The exception depends on the request: a named but missing table gives
                // NotFoundException, while a missing or absent reservation table gives
                // DomainException.
                if (table is null)
                    throw seatTableId is { } requestedTable
                        ? new NotFoundException("Masa bulunamadı.", requestedTable)
                        : new DomainException("Rezervasyonun masasına otomatik sipariş açılamıyor. Masayı seçip yeniden deneyin.");
                if (table.Id != reservation.TableId && !confirmOtherTable)
                    throw new DomainException("Rezervasyon masasıyla sipariş masası aynı değil. Siparişi yine de onaylamak için açık seçim yapın.", $"{table.Name} üzerinden sipariş aç");
                // A table that already has a current order is refused, even when it is the
                // reservation's own table.
                if (table.CurrentOrderId is not null)
                    throw new DomainException("Rezervasyon masasıyla sipariş masası aynı değil. Siparişi yine de onaylamak için açık seçim yapın.", "Seçilen masa zaten siparişe bağlanmış.");
                if (!table.IsAvailableForNewOrder)
                    throw new DomainException("Seçilen masa/bölge yeni sipariş almaya hazır değil.");
                // The reservation's party size is carried into the newly opened order.
                createdOrderId = (await DbConcurrency.WithAsync(db, operation, Logger, () => orders.OpenOrderFromReservationAsync(reservation.Id, table.Id, reservation.PartySize, ct), ct)).Id;
            }

            // The event carries the reservation's own TableId from the snapshot read at the start,
            // not the table the order was opened on.
            await publisher.ReservationChanged(new ReservationChangedEvent(reservation.Id, reservation.TableId, "ConfirmedToOrder", reservation.ReservedFor, Now));
            var tableNames = await ResolveTableNamesAsync([reservation], ct);
            var settings = await GetSettingsAsync(ct);
            // Map works from the untracked snapshot read before confirmation. Only OrderId is
            // replaced afterwards, on the next lines.
            var dto = Map(reservation, tableNames, settings, Now);
            var preOrders = await ChildStatusForRowsAsync([reservation.Id], ct);
            return WithPreOrders(dto, preOrders) with { OrderId = createdOrderId };
        }
        /// <summary>
        /// Shared path for status transitions. The change delegate receives the tracked reservation
        /// and a timestamp, and kitchenCancelNotice is forwarded to both UpdateAsync and the
        /// reprint.
        /// </summary>
        async Task<ReservationDto> TransitionCoreAsync(
            Guid id,
            string operation,
            string kind,
            Action<Reservation, DateTimeOffset> change,
            CancellationToken ct,
            string? kitchenCancelNotice = null)
        {
            var ctx = await sessions.CreateAsync(operation, false, ct);
            ctx.Require(Permission.ManageFloor);
            var (entity, preorder) = await DbConcurrency.WithAsync(db, operation, Logger, async () =>
            {
                // The change and any kitchen cancel ticket of the pre-order are saved together by
                // UpdateAsync; the reservation is then read back from the change tracker.
                var ticket = await UpdateAsync(id, change, ct, ctx, kitchenCancelNotice);
                var r = await db.Reservations.FirstAsync(x => x.Id == id, ct);
                return (r, ticket);
            }, ct);
            // Printing happens only after the wrapped save has returned. The print gateway is
            // resolved optionally, so it may be null here.
            if (preorder is not null)
                await PreOrderService.ReprintTicketAsync(services?.GetService<IPrintGateway>(), preorder, PreOrderTicketKind.Cancelled, kitchenCancelNotice, ct, Logger);
            var set = await GetSettingsAsync(ct);
            // This path stamps the published change with the session's time, ctx.Now, whereas
            // ConfirmAsync uses Now.
            return await PublishChangedAsync(entity, kind, ctx.Now, set, ct);
        }
    }
