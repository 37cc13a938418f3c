/*
 * Supplies three database helpers to the cash operations service, all sharing its db context: a
 * settlement check for a withdrawal, a supplier payment listing, and a session load. The listing
 * runs three queries in turn: it fetches the newest original payments, then finds which of them
 * have reversals, then finds which of their business dates have a BusinessDays row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class CashOpsService
{
    private async Task<bool> IsWithdrawalSettledAsync(Guid id)
    {
        // Clearing drops every entity this context tracks, not just settlements, so any unsaved
        // changes elsewhere in the context are lost.
        db.ChangeTracker.Clear();
        return await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AnyAsync(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.CashWithdrawalSettlements), s => s.WithdrawalMovementId == id, default(CancellationToken));
    }

    public async Task<IReadOnlyList<SupplierPaymentRowDto>> ListSupplierPaymentsAsync(Guid? supplierId, CancellationToken ct)
    {
        // Reversal rows themselves are excluded, results are ordered by PaidAt newest first and
        // capped at 200, and a null supplierId lists payments for all suppliers.
        List<SupplierPayment> rows = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Take(System.Linq.Queryable.OrderByDescending(System.Linq.Queryable.Where(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.SupplierPayments), p => p.ReversalOfId == null && (supplierId == null || p.SupplierId == supplierId)), p => p.PaidAt), 200), ct);
        List<Guid> ids = rows.Select((p)=>p.Id).ToList();
        // Any row whose ReversalOfId points at a listed payment marks that payment as reversed;
        // duplicates collapse in the hash set.
        List<Guid> reversed = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Select(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.SupplierPayments).Where(p => p.ReversalOfId != null && ids.Contains(p.ReversalOfId.Value)), p => p.ReversalOfId.Value), ct);
        HashSet<Guid> reversedSet = System.Linq.Enumerable.ToHashSet(reversed);
        List<DateOnly> dates = rows.Select((p)=>p.BusinessDate).Distinct().ToList();
        // Example: if rows span two dates and only the earlier has a BusinessDays row, only rows
        // of that date get true in the last flag.
        List<DateOnly> closed = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(System.Linq.Queryable.Select(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.BusinessDays).Where(d => dates.Contains(d.Date)), d => d.Date), ct);
        HashSet<DateOnly> closedSet = System.Linq.Enumerable.ToHashSet(closed);
        return rows.Select((p)=>new SupplierPaymentRowDto(p.Id, p.BusinessDate, p.PaidAt, p.SupplierId, p.SupplierNameSnapshot, p.AmountMinor, p.Method, p.SourceLabel, p.OperatorName, p.Notes, p.ReversalOfId, reversedSet.Contains(p.Id), closedSet.Contains(p.BusinessDate))).ToList();
    }

    private async Task<CashRegisterSession> LoadSessionAsync(Guid id, CancellationToken ct)
    {
        // Movements and count lines are loaded eagerly, and the session stays tracked because
        // there is no AsNoTracking.
        CashRegisterSession? session = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include(db.CashRegisterSessions, s => s.Movements), s => s.CountLines), s => s.Id == id, ct);
        return session ?? throw new NotFoundException(aua.ezu.aah(), id);
    }
}
