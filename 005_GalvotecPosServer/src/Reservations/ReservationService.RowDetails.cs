/*
 * Private helpers for the reservation service: they build per-row details and publish realtime
 * changes. The batch helpers take a set of reservation or table IDs and fetch everything in one
 * no-tracking query, returning dictionaries keyed by ID. Rows missing from the database get no
 * key, so callers must treat absent keys as empty. PublishChangedAsync sends the reservation event
 * first and the table status second, then maps the reservation with the same table-name lookup
 * that list views use.
 */
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Core.Floor;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Realtime;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reservations;

public sealed partial class ReservationService
{
    // ==================== Předobjednávky — privátní helpery ====================

    /// <summary>Pro každou rezervaci z {ids}, která má předobjednávku, vrátí její stav
    /// (položky, odhad, záloha, převod). Jeden dotaz — bez N+1 „per rezervace“.</summary>
    private async Task<Dictionary<Guid, PreOrderSummary>> ChildStatusForRowsAsync(
        IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // An empty ID set returns at once and sends no query to the database.
        if (ids.Count == 0) return new Dictionary<Guid, PreOrderSummary>();
        var byReservation = await db.ReservationPreOrders.AsNoTracking()
            .Where(p => ids.Contains(p.ReservationId))
            .Include(p => p.Lines)
            .ToListAsync(ct);
        // The dictionary is keyed by ReservationId, so each reservation may have only one
        // pre-order row; a duplicate makes ToDictionary throw. Reservations with no pre-order get
        // no entry.
        return byReservation.ToDictionary(p => p.ReservationId, p =>
        {
            // A pre-order row with zero lines still gets an entry, but it reports false.
            var hasPreOrder = p.Lines.Count > 0;
            var estimatedTotal = p.EstimatedTotal;
            // When HasDeposit is false the stored amount is ignored and null is reported.
            decimal? depositAmount = p.HasDeposit ? p.DepositAmount : null;
            var needsTransfer = p.NeedsTransfer;
            var transferredOrderId = p.TransferredOrderId;
            return new PreOrderSummary(hasPreOrder, estimatedTotal, depositAmount, needsTransfer, transferredOrderId);
        });
    }

    /// <summary>{ID stolu → „Stůl 5“} pro sadu řádků. Jeden dotaz; řádky bez stolu
    /// neřeší (mapa ho pak nemá → null na kartě).</summary>
    private async Task<Dictionary<Guid, string>> ResolveTableNamesAsync(
        IEnumerable<Reservation> rows, CancellationToken ct)
    {
        // Distinct queries each table once; for example, tables A, A and none yield the single ID
        // A.
        var ids = rows.Where(r => r.TableId != null).Select(r => r.TableId!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        return await db.Tables.AsNoTracking()
            .Where(t => ids.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
    }

    /// <summary>Název stolu, nebo null bez stolu / pro neznámý stůl.</summary>
    private async Task<string?> TableNameAsync(Guid? tableId, CancellationToken ct)
    {
        // With no table, null comes back without a database round trip.
        if (tableId is not Guid tid) return null;
        return await db.Tables.AsNoTracking()
            .Where(t => t.Id == tid)
            .Select(t => t.Name)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Oznámí změnu rezervace, u přiřazeného stolu i jeho nový stav,
    /// a vrátí projekci rezervace.</summary>
    private async Task<ReservationDto> PublishChangedAsync(
        Reservation e, string kind, DateTimeOffset at, ReservationSettings settings, CancellationToken ct)
    {
        await publisher.ReservationChanged(
            new ReservationChangedEvent(e.Id, e.TableId, kind, e.ReservedFor, at));

        if (e.TableId is Guid tid)
        {
            // The table may have been removed; in that case only the reservation event goes out.
            var table = await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid, ct);
            if (table != null)
            {
                // GetValueOrDefault gives null when no reservation locks this table.
                var locked = (await LockedByTableAsync(new[] { tid }, Now, ct)).GetValueOrDefault(tid);
                var now = Now;
                var graceMinutes = settings.NoShowGraceMinutes;
                // The && stops the pre-order query when nothing locks the table.
                var hasPreOrder = locked != null && await HasPreOrderAsync(locked.Id, ct);
                await publisher.TableStatusChanged(TableEvent(table, locked, null, null, null, null,
                    now, graceMinutes, hasPreOrder, false, null));
            }
        }

        // The single-row batch lookup gives Map the same dictionary shape as list views.
        var tableNames = await ResolveTableNamesAsync(new[] { e }, ct);
        return Map(e, tableNames, settings, Now);
    }
}
