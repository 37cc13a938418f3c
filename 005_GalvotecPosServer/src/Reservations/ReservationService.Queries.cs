/*
 * Read-only reservation queries: a filtered list, a single detail, the settings row, and the
 * reservation nearest to now for each of a set of tables. The list and detail queries follow the
 * same path. They load rows without change tracking, resolve table names, and load pre-order
 * status for the row ids. Each row is then mapped with the settings and the current time, and its
 * pre-orders are attached. Settings fall back to defaults when no row is stored.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    public async Task<IReadOnlyList<ReservationDto>> ListAsync(
        DateOnly? date,
        Guid? tableId,
        CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var now = Now;

        IQueryable<Reservation> query = db.Reservations.AsNoTracking();
        if (date is { } day)
        {
            var (from, to) = DayBounds(day);
            query = query.Where(r => r.ReservedFor >= from && r.ReservedFor < to);
        }
        else
        {
            // Without a date, only Booked reservations are listed, reaching back one minute past
            // the no-show grace. For example, a grace of 15 at 12:00 keeps rows from 11:44 on.
            var since = now.AddMinutes(-settings.NoShowGraceMinutes - 1);
            query = query.Where(r => r.Status == ReservationStatus.Booked && r.ReservedFor >= since);
        }

        if (tableId is { } t)
        {
            query = query.Where(r => r.TableId == t);
        }

        // The list is capped at the 500 earliest matches before table names and pre-orders are
        // loaded for them.
        var rows = await query.OrderBy(r => r.ReservedFor).Take(500).ToListAsync(ct);
        var names = await ResolveTableNamesAsync(rows, ct);
        var pre = await ChildStatusForRowsAsync(rows.Select(r => r.Id).ToList(), ct);
        var dtos = rows
            .Select(r => WithPreOrders(Map(r, names, settings, now), pre))
            .ToList();

        // For today's list, reservations not yet arrived come first and arrived ones last, each
        // group still in time order.
        if (date is { } d && d == DateOnly.FromDateTime(now.DateTime))
        {
            dtos = dtos
                .OrderBy(x => x.Status == Galvotec.Pos.Contracts.Floor.ReservationStatus.Arrived ? 1 : 0)
                .ThenBy(x => x.ReservedFor)
                .ToList();
        }

        return dtos;
    }

    public async Task<ReservationDetailDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        var row = await db.Reservations.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(nameof(Reservation), id);
        var names = await ResolveTableNamesAsync([row], ct);
        var pre = await ChildStatusForRowsAsync([row.Id], ct);
        var settings = await GetSettingsAsync(ct);
        var dto = WithPreOrders(Map(row, names, settings, Now), pre);
        // The detail wraps the mapped DTO together with the row's phone number.
        return new ReservationDetailDto(dto, row.Phone);
    }

    public async Task<ReservationSettings> GetSettingsAsync(CancellationToken ct = default) =>
        await db.ReservationSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? ReservationSettings.Defaults();

    internal async Task<Dictionary<Guid, Reservation>> FindNearestByTableAsync(
        IReadOnlyCollection<Guid> tableIds,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // Empty input returns an empty map without reading settings or querying reservations.
        if (tableIds.Count == 0)
        {
            return new Dictionary<Guid, Reservation>();
        }

        var settings = await GetSettingsAsync(ct);
        var hold = settings.NoShowGraceMinutes;
        // The window spans the grace plus 30 minutes on each side of now, inclusive. With a grace
        // of 15 at 12:00, it covers 11:15 to 12:45.
        var from = now.AddMinutes(-hold - 30);
        var to = now.AddMinutes(hold + 30);
        var rows = await db.Reservations.AsNoTracking()
            .Where(r => tableIds.Contains(r.TableId!.Value)
                && r.TableId != null
                && (r.Status == ReservationStatus.Booked || r.Status == ReservationStatus.Arrived)
                && r.ReservedFor >= from && r.ReservedFor <= to)
            .ToListAsync(ct);

        // For each table, this keeps the Booked or Arrived reservation closest to now, whether
        // earlier or later. On a tie, the first row in query order wins.
        return rows
            .GroupBy(r => r.TableId!.Value)
            .Select(g => g
                .OrderBy(r => Math.Abs((r.ReservedFor - now).TotalMinutes))
                .First())
            .ToDictionary(r => r.TableId!.Value, r => r);
    }
}
