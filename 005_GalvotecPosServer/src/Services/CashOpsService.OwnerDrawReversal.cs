/*
 * Reverses an owner draw by adding a reversal movement to the device's open register session, and
 * returns the original draw as a row paired with that reversal. Steps run in order: permission
 * check, lookup, duplicate guard, session load, then save. A failed save is re-checked to tell a
 * concurrent reversal apart from other database errors.
 */
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Contracts.Cash;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    /// <summary>
    /// Tarih aralığını çözer: bitiş verilmezse işletme günü, başlangıç verilmezse bitişin ayının ilk günü.
    /// </summary>
    private async Task<(DateOnly From, DateOnly To)> ResolveRangeAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var businessDate = await _operationalDayState.GetBusinessDateAsync(_db, ct);
        var end = to ?? businessDate;
        // With no start given, the range runs from the first of the end's month to the end, so
        // passing neither bound yields month-to-date.
        var start = from ?? new DateOnly(end.Year, end.Month, 1);
        // Equal bounds are allowed and give a single-day range.
        if (start > end)
            throw new DomainException("<unreadable>");
        return (start, end);
    }

    /// <summary>
    /// Sahip çekmesini açık oturumda ters kayıtla geri alır; her çekme yalnızca bir kez geri alınabilir.
    /// </summary>
    public async Task<OwnerDrawRowDto> ReverseOwnerDrawAsync(Guid movementId, CancellationToken ct = default)
    {
        var op = await _opProvider.CreateAsync("<unreadable>", false, ct);
        op.RequireOwnAndApproved(Permission.OwnerCash);

        var original = await _db.CashMovements
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == movementId, ct)
            ?? throw new NotFoundException("<unreadable>", movementId);

        // Only owner draws qualify, and a draw already referenced by a reversal's RefId is
        // rejected.
        if (original.Purpose != CashMovementPurpose.OwnerDraw
            || await _db.CashMovements.AnyAsync(m => m.RefId == original.Id && m.Purpose == CashMovementPurpose.OwnerDrawReversal, ct))
            throw new DomainException("<unreadable>");

        var openSession = await _cashService.FindOpenSessionForPaymentAsync(op.DeviceId, ct)
            ?? throw new DomainException("<unreadable>");
        // Loaded tracked so the reversal added next is written by SaveChangesAsync.
        var session = await LoadTrackedSessionAsync(openSession.Id, ct);
        var reversal = session.AddOwnerDrawReversal(original, op);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Drops the failed pending entities so the re-query sees only stored data.
            _db.ChangeTracker.Clear();
            // A reversal found here means a concurrent request saved first; other failures rethrow
            // unchanged.
            if (await _db.CashMovements
                    .AsNoTracking()
                    .AnyAsync(m => m.RefId == original.Id && m.Purpose == CashMovementPurpose.OwnerDrawReversal, ct))
                throw new DomainException("<unreadable>");
            throw;
        }

        // Date and register name come from the draw's own session, not the current open one.
        var originalSession = await _db.CashRegisterSessions
            .AsNoTracking()
            .FirstAsync(s => s.Id == original.CashRegisterSessionId, ct);
        return ToOwnerDrawRow(original, originalSession.BusinessDate, originalSession.RegisterName, reversal);
    }
}
