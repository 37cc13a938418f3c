/*
 * Works out which dining tables are free around a reservation time, both to list table options and
 * to check a chosen table. Both methods take the reservation duration from settings and load
 * booked, table-assigned reservations whose time lies strictly within that duration on either side
 * of the requested time. They skip the reservation whose id is excludeId, and test each remaining
 * one with HasConflict. GetAvailableTablesAsync reports every active table with its first
 * conflict, while EnsureTableValidAsync throws on a missing, inactive or clashing table.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using ReservationStatus = Galvotec.Pos.Core.Floor.ReservationStatus;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    public async Task<IReadOnlyList<ReservationTableOptionDto>> GetAvailableTablesAsync(
        DateTimeOffset at, Guid? excludeId, CancellationToken ct)
    {
        var settings = await GetSettingsAsync(ct);
        var areas = await db.Areas.AsNoTracking().Where(a => a.IsActive)
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        var tables = await db.Tables.AsNoTracking().Where(t => t.IsActive)
            .OrderBy(t => t.SortOrder).ToListAsync(ct);

        // The bounds are exclusive: with 90 minutes and a time of 19:00, only reservations after
        // 17:30 and before 20:30 are loaded, so one at exactly 20:30 is never a conflict.
        var lo = at.AddMinutes(-settings.DurationMinutes);
        var hi = at.AddMinutes(settings.DurationMinutes);
        var others = await db.Reservations.AsNoTracking()
            .Where(r => r.Status == ReservationStatus.Booked && r.TableId != null &&
                        r.ReservedFor > lo && r.ReservedFor < hi && r.Id != excludeId)
            .ToListAsync(ct);

        return tables.Select(t =>
        {
            // The first conflicting reservation in query order sets the label and id; a table with
            // none is available, with a null label and id.
            var conflict = others.FirstOrDefault(r => HasConflict(new[] { r }, t.Id, at));
            // A table whose area is inactive or missing gets an empty area name.
            return new ReservationTableOptionDto(
                t.Id, t.AreaId, areas.GetValueOrDefault(t.AreaId) ?? string.Empty, t.Name, t.Capacity,
                conflict is null, conflict is null ? null : $"{conflict.ReservedFor.ToLocalTime():HH:mm} · {conflict.CustomerName}",
                conflict?.Id);
        }).ToList();
    }

    public async Task EnsureTableValidAsync(Guid? tableId, Guid? excludeId,
        DateTimeOffset at, ReservationSettings settings, CancellationToken ct)
    {
        // A null or empty table id means no table was chosen, so nothing is checked.
        if (tableId is null || tableId == Guid.Empty)
            return;

        if (!await db.Tables.AnyAsync(t => t.Id == tableId && t.IsActive, ct))
            throw new NotFoundException("Trpezarija", tableId);

        var lo = at.AddMinutes(-settings.DurationMinutes);
        var hi = at.AddMinutes(settings.DurationMinutes);
        var others = await db.Reservations.AsNoTracking()
            .Where(r => r.Status == ReservationStatus.Booked && r.TableId == tableId &&
                        r.ReservedFor > lo && r.ReservedFor < hi && r.Id != excludeId)
            .ToListAsync(ct);
        var conflict = others.FirstOrDefault(r => HasConflict(new[] { r }, tableId, at));
        if (conflict != null)
            throw new DomainException("Trpezarija je rezervisana za {0} ({1}).",
                conflict.ReservedFor.ToLocalTime().ToString("d MMM HH:mm"), conflict.CustomerName);
    }
}
