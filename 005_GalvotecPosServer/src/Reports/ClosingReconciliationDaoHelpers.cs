/*
 * Builds the pre-order sections of the end-of-day report. The two async queries read pre-orders,
 * reservations and tables without change tracking, join them in memory and map the results to
 * report DTOs. The two block methods reduce the finished lists in an EndOfDayReportDto to a count
 * and a rounded total. No state is kept between calls, and each query works on the context passed
 * in by the caller.
 */
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reports;

/// <summary>
/// Hilfsabfragen für den Tagesabschluss-Bericht: Vorbestellungen von
/// Reservierungen, die noch nicht auf die Rechnung übergeleitet wurden,
/// sowie am Geschäftstag verworfene Vorbestellungen.
/// </summary>
internal static class ClosingReconciliationDaoHelpers
{
    /// <summary>
    /// Angekommene Reservierungen, deren Vorbestellung noch nicht auf die
    /// Rechnung übergeleitet wurde und eine Überleitung benötigt,
    /// sortiert nach Ankunftszeit.
    /// </summary>
    public static async Task<IReadOnlyList<UntransferredPreOrderDto>> QueryUntransferredPreOrdersAsync(
        PosDbContext db, IReadOnlyCollection<Reservation> arrived, CancellationToken ct)
    {
        // With no arrived reservations the result is empty, so no database query is run.
        if (arrived.Count == 0)
        {
            return Array.Empty<UntransferredPreOrderDto>();
        }

        var ids = arrived.Select(r => r.Id).ToList();
        // Keyed by ReservationId, so two untransferred pre-orders for the same reservation would
        // make ToDictionaryAsync throw.
        var preOrders = await db.ReservationPreOrders.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => ids.Contains(p.ReservationId) && p.TransferredAt == null)
            .ToDictionaryAsync(p => p.ReservationId, ct);

        // Drops reservations that have no untransferred pre-order and those whose pre-order
        // reports NeedsTransfer as false. Each tuple keeps the pre-order for the mapping below.
        var rows = arrived
            .Where(r => preOrders.TryGetValue(r.Id, out var p) && p.NeedsTransfer)
            .Select(r => (r, preOrder: preOrders[r.Id]))
            .ToList();
        if (rows.Count == 0)
        {
            return Array.Empty<UntransferredPreOrderDto>();
        }

        // Only distinct table ids of rows that have a table are collected, so all names are read
        // in one query.
        var tableIds = rows.Where(x => x.r.TableId.HasValue)
            .Select(x => x.r.TableId!.Value).Distinct().ToList();
        var names = await db.Tables.AsNoTracking()
            .Where(t => tableIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // TableName is null when the reservation has no table or the table id is not in the table
        // set.
        return rows
            .OrderBy(x => x.r.ArrivedAt)
            .Select(x => new UntransferredPreOrderDto(
                ReservationId: x.r.Id,
                CustomerName: x.r.CustomerName,
                TableName: x.r.TableId.HasValue
                    ? names.GetValueOrDefault(x.r.TableId.Value) : null,
                ReservedFor: x.r.ReservedFor,
                ArrivedAt: x.r.ArrivedAt,
                LineCount: x.preOrder.Lines.Count,
                EstimatedTotal: x.preOrder.EstimatedTotal,
                DepositRemaining: x.preOrder.DepositRemaining))
            .ToList();
    }

    /// <summary>
    /// Am Geschäftstag verworfene, nicht übergeleitete Vorbestellungen:
    /// Vorfilter in SQL über ein UTC-Fenster, das um einen Tag breiter
    /// ist als der Tag, danach clientseitig exakt per Geschäftstag-Formel.
    /// Sortiert nach Verwerfungszeitpunkt.
    /// </summary>
    public static async Task<IReadOnlyList<DismissedPreOrderDto>> QueryDismissedPreOrdersAsync(
        PosDbContext db, DateOnly day, Func<DateTimeOffset, DateOnly> businessDateAt, CancellationToken ct)
    {
        // For day 10, lo is the 9th at 00:00 UTC and hi is the 12th at 00:00 UTC. A dismissal
        // belonging to business day 10 can therefore fall on a neighbouring UTC date and still
        // pass this coarse filter.
        var lo = new DateTimeOffset(day.AddDays(-1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var hi = new DateTimeOffset(day.AddDays(2).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var dismissed = await db.ReservationPreOrders.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => p.TransferredAt == null
                && p.TransferDismissedAt >= lo && p.TransferDismissedAt < hi)
            .ToListAsync(ct);
        // The delegate decides the exact business day. TransferDismissedAt is non-null here
        // because rows with null never satisfy the SQL range comparison.
        dismissed = dismissed.Where(p =>
            businessDateAt(p.TransferDismissedAt!.Value) == day).ToList();
        if (dismissed.Count == 0)
        {
            return Array.Empty<DismissedPreOrderDto>();
        }

        // Reservations and table names are then fetched in two batched queries rather than per
        // pre-order.
        var ids = dismissed.Select(p => p.ReservationId).ToList();
        var reservations = await db.Reservations.AsNoTracking()
            .Where(r => ids.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, ct);
        var tableIds = reservations.Values.Where(r => r.TableId.HasValue)
            .Select(r => r.TableId!.Value).Distinct().ToList();
        var names = await db.Tables.AsNoTracking()
            .Where(t => tableIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // Pre-orders whose reservation was not found are skipped. A null reason or approver
        // becomes an empty string. WasSentToKitchen is true whenever a kitchen ticket time is set.
        return dismissed
            .OrderBy(p => p.TransferDismissedAt)
            .Select(p => new
            {
                p,
                r = reservations.GetValueOrDefault(p.ReservationId),
            })
            .Where(x => x.r is not null)
            .Select(x => new DismissedPreOrderDto(
                ReservationId: x.p.ReservationId,
                CustomerName: x.r!.CustomerName,
                TableName: x.r.TableId.HasValue
                    ? names.GetValueOrDefault(x.r.TableId.Value) : null,
                ReservedFor: x.r.ReservedFor,
                EstimatedTotal: x.p.EstimatedTotal,
                Reason: x.p.TransferDismissReason ?? string.Empty,
                ApprovedBy: x.p.TransferDismissedBy ?? string.Empty,
                DismissedAt: x.p.TransferDismissedAt!.Value,
                WasSentToKitchen: x.p.KitchenTicketSentAt != null))
            .ToList();
    }

    /// <summary>
    /// Anzahl und gerundete Summe der nicht übergeleiteten Vorbestellungen;
    /// beides null, wenn keine vorhanden sind.
    /// </summary>
    public static (int? Count, decimal? Total) UntransferredBlock(EndOfDayReportDto eod)
    {
        // A null list and an empty list both give (null, null), not zero values.
        if (eod.UntransferredPreOrders is not { Count: > 0 } l)
        {
            return (null, null);
        }
        // The estimated totals are summed first and rounded once. For example, 10.004 and 5.003
        // give 15.007 before a single MoneyMath.Round.
        return (l.Count, MoneyMath.Round(l.Sum(x => x.EstimatedTotal)));
    }

    /// <summary>
    /// Anzahl und gerundete Summe der verworfenen Vorbestellungen;
    /// beides null, wenn keine vorhanden sind.
    /// </summary>
    public static (int? Count, decimal? Total) DismissedBlock(EndOfDayReportDto eod)
    {
        // Same rule as UntransferredBlock: a missing or empty dismissed list yields (null, null).
        if (eod.DismissedPreOrders is not { Count: > 0 } l)
        {
            return (null, null);
        }
        // Rounds the summed estimated totals once, not each pre-order.
        return (l.Count, MoneyMath.Round(l.Sum(x => x.EstimatedTotal)));
    }
}
