/*
 * Reads reservation data for the floor and order screens. One query maps each table to its
 * earliest booked reservation inside a window around the current time. Another finds reservations
 * that arrived at an order's table on the order's business date, then hands them to the
 * closing-reconciliation helper to list untransferred pre-orders. A third records a failed
 * pre-order transfer as a security event, then returns the reservation with the failure attached.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    /// <summary>
    /// 720 minutes means bookings up to twelve hours ahead count as active.
    /// </summary>
    private const int ActiveHorizonMinutes = 720;

    private const int ArrivalLookbackMinutes = 90;

    public async Task<Dictionary<Guid, Reservation>> GetActiveByTableAsync(
        IReadOnlyCollection<Guid> tableIds, DateTimeOffset now, CancellationToken ct)
    {
        var s = await GetSettingsAsync(ct);
        var horizon = now.AddMinutes(ActiveHorizonMinutes);
        // With now at 18:00 and a 15-minute grace, the window runs from just after 17:45 up to and
        // including 06:00 the next day.
        var since = now.AddMinutes(-s.NoShowGraceMinutes);
        var query = db.Reservations.AsNoTracking()
            .Where(r => r.Status == ReservationStatus.Booked
                        && r.TableId != null
                        && r.ReservedFor <= horizon
                        && r.ReservedFor > since);
        // A null collection applies no table filter, so reservations for every table are
        // considered.
        if (tableIds != null)
            query = query.Where(r => tableIds.Contains(r.TableId!.Value));
        var raw = await query.ToListAsync(ct);
        // Only the earliest booking per table is kept, and tables with no booking get no key.
        return raw.GroupBy(r => r.TableId!.Value)
                  .ToDictionary(g => g.Key, g => g.OrderBy(r => r.ReservedFor).First());
    }

    public async Task<IReadOnlyList<UntransferredPreOrderDto>> GetUntransferredPreOrdersAsync(
        Guid orderId, CancellationToken ct)
    {
        var order = await db.Orders.AsNoTracking()
            .Where(o => o.Id == orderId)
            .Select(o => new { o.TableId, o.OpenedAt, o.BusinessDate })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Order), orderId);
        // An order without a table has no arrivals to match, so an empty list is returned.
        if (order.TableId is not Guid tableId)
            return Array.Empty<UntransferredPreOrderDto>();
        var since = order.OpenedAt.AddMinutes(-ArrivalLookbackMinutes);
        var businessDateAt = await (services ?? throw new InvalidOperationException("Service provider is not available."))
            .GetRequiredService<BusinessClock>()
            .BusinessDateAtAsync(db, ct);
        var arrived = (await db.Reservations.AsNoTracking()
                .Where(r => r.Status == ReservationStatus.Arrived
                            && r.TableId == tableId
                            && r.ArrivedAt >= since)
                .ToListAsync(ct))
            .Where(r => businessDateAt(r.ArrivedAt!.Value) == order.BusinessDate)
            .ToList();
        return await ClosingReconciliationDaoHelpers.QueryUntransferredPreOrdersAsync(db, arrived, ct);
    }

    private async Task<ReservationDto> RecordPreOrderTransferFailureAsync(
        ReservationDto dto, string code, string reason, bool askTable, CancellationToken ct)
    {
        try
        {
            db.AddSecurityEvent("reservation.deleted", "Reservation", dto.Id.ToString(), new { code, reason, dto.TableId });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clearing the tracker drops the unsaved event so a later SaveChanges on this context
            // does not retry it; the failure is only logged, and the result below is returned
            // either way.
            db.ChangeTracker.Clear();
            Logger?.LogWarning(ex, "Could not record the deletion of reservation {ReservationId}", dto.Id);
        }
        return WithPreOrderTransferFailure(dto, reason, askTable);
    }
}
