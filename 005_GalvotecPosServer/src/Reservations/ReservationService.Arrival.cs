/*
 * Marks a reservation as arrived through the shared transition path, then tries to open an order
 * on the reservation's table so its pre-order can move there. Transfer outcomes are reported on
 * the returned reservation. A missing table ends in a failure result, an occupied table leaves the
 * transfer pending against the open order, and a concurrency conflict hands off to a retry.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Concurrency;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Reservations;

/// <summary>
/// Obrada rezervacija stolova.
/// </summary>
public sealed partial class ReservationService(
    PosDbContext db,
    IServiceProvider? services,
    PosEventPublisher publisher,
    OpContextFactory sessions,
    BusinessClock clock,
    ILogger<ReservationService>? logger = null
) {
	/// <summary>
	/// Označava dolazak gosta i, kad rezervacija ima prednarudžbu, prenosi je na stol rezervacije.
	/// </summary>
	/// <param name="id">Identifikator rezervacije.</param>
	/// <param name="ct">Signal za prekid.</param>
	/// <returns>Ažurirana rezervacija.</returns>
	public async Task<ReservationDto> MarkArrivedAsync(Guid id, CancellationToken ct) {
		ReservationDto dto = await TransitionCoreAsync(
			id,
			"rezervacija_dolazak",
			"Arrived",
			(reservation, now) => reservation.MarkArrived(now),
			ct,
			null
		);
		// Pre-order status is read after the transition, so the DTO shows whether a transfer is
		// still pending. Without a service provider no transfer is attempted.
		var transfers = await ChildStatusForRowsAsync(new[] { id }, ct);
		dto = WithPreOrders(dto, transfers);
		if (!dto.PreOrderTransferPending || services is null)
			return dto;
		if (dto.TableId is not Guid tableId)
			return WithPreOrderTransferFailure(
				dto,
				"Prednarudžbu nije moguće prenijeti jer rezervacija nema dodijeljen stol.",
				true
			);
		Table? table = await db.Tables.AsNoTracking()
			.FirstOrDefaultAsync(candidate => candidate.Id == tableId, ct);
		if (table is null)
			return WithPreOrderTransferFailure(
				dto,
				"Prednarudžbu nije moguće prenijeti jer stol rezervacije ne postoji.",
				true
			);
		// An order is already open on the table, so no second one is opened. The transfer stays
		// pending and points at that order.
		if (table.CurrentOrderId is Guid currentOrderId)
			return dto with { PendingTransferOrderId = currentOrderId };
		if (!table.IsAvailableForNewOrder)
			return await RecordPreOrderTransferFailureAsync(
				dto,
				"STOL_NIJE_DOSTUPAN",
				"Stol rezervacije trenutno nije dostupan za novu narudžbu.",
				true,
				ct
			);
		try {
			OrderService orders = services.GetRequiredService<OrderService>();
			// On success the new order is linked and the pending flag is cleared.
			OrderDto order = await DbConcurrency.WithAsync<OrderDto>(
				db,
				"prijenos_prednarudzbe",
				Logger,
				() => orders.OpenOrderFromReservationAsync(id, tableId, dto.PartySize, ct),
				ct
			);
			return dto with {
				OrderId = order.Id,
				PreOrderTransferPending = false
			};
		} catch (DomainException ex) {
			// Discards entities tracked by the failed attempt so the queries and failure recording
			// below start from a clean context.
			db.ChangeTracker.Clear();
			bool tableHasOrder = ex.Code == "STOL_IMA_OTVORENU_NARUDZBU";
			Guid existingOrderId = default;
			if (tableHasOrder) {
				// The error code alone is not trusted, so the table is re-read. Only a set
				// CurrentOrderId turns the error into a pending transfer. If it is not set, the
				// code falls through to recording a failure.
				Guid? openOrderId = await db.Tables.AsNoTracking()
					.Where(candidate => candidate.Id == tableId)
					.Select(candidate => candidate.CurrentOrderId)
					.FirstOrDefaultAsync(ct);
				tableHasOrder = openOrderId.HasValue;
				if (tableHasOrder)
					existingOrderId = openOrderId!.Value;
			}
			if (tableHasOrder) {
				Logger?.LogInformation(
					"Stol rezervacije {ReservationId} već ima otvorenu narudžbu; prednarudžba čeka prijenos.",
					id
				);
				return dto with { PendingTransferOrderId = existingOrderId };
			}
			Logger?.LogWarning("Prijenos prednarudžbe nije uspio: {ErrorCode}.", ex.Code);
			(string message, bool isFinancialError) = DescribePreOrderTransferFailure(ex);
			return await RecordPreOrderTransferFailureAsync(dto, ex.Code, message, isFinancialError, ct);
		} catch (DbUpdateConcurrencyException) {
			// A concurrent change gets the same cleanup, then the transfer is retried with the
			// same reservation, table and token.
			db.ChangeTracker.Clear();
			Logger?.LogInformation(
				"Istodobna izmjena pri prijenosu prednarudžbe rezervacije {ReservationId}; prijenos se ponavlja.",
				id
			);
			return await RetryPreOrderTransferAsync(dto, id, tableId, ct);
		}
	}

	// The table options for a booking are built once, by GetAvailableTablesAsync in
	// ReservationService.Tables.cs (the copy the availability route uses).
}
