using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    /// <summary>Earliest day before <paramref name="day"/> that has activity
    /// (orders, closed cash register sessions or other pending days) but no
    /// closed business day; null when there is none. Trial sales count only
    /// while the installation itself is in trial.</summary>
    private async Task<DateOnly?> GetEarliestUnclosedDayAsync(DateOnly day, CancellationToken ct)
    {
        bool includeTrial = this._license.Current.IsTrial;
        // Kept as an IQueryable so the Contains below is translated into the database query
        // instead of loading every closed date.
        IQueryable<DateOnly> closedDays = this._db.BusinessDays
            .Select(d => d.Date);
        DateOnly? orderDay = await this._db.Orders
            .AsNoTracking()
            .Where(o => o.BusinessDate < day && (includeTrial || !o.IsTrialSale) && !closedDays.Contains(o.BusinessDate))
            .OrderBy(o => o.BusinessDate)
            .Select(o => (DateOnly?)o.BusinessDate)
            .FirstOrDefaultAsync(ct);
        // Only closed sessions count; open ones do not mark a day as needing closure.
        DateOnly? sessionDay = await this._db.CashRegisterSessions
            .AsNoTracking()
            .Where(s => s.BusinessDate < day && s.Status == CashSessionStatus.Closed && !closedDays.Contains(s.BusinessDate))
            .OrderBy(s => s.BusinessDate)
            .Select(s => (DateOnly?)s.BusinessDate)
            .FirstOrDefaultAsync(ct);
        // DaysChangedAfterClose is given the day before, so its dates also stay strictly before day,
        // like the order and session filters.
        DateOnly? changedDay = await BusinessDayQueries.DaysChangedAfterClose(this._db, includeTrial, day.AddDays(-1))
            .OrderBy(d => d)
            .Select(d => (DateOnly?)d)
            .FirstOrDefaultAsync(ct);
        // Min over the non-null candidates gives the earliest unclosed day across all three
        // sources; when all three are null the sequence is empty and Min of nullable values yields
        // null rather than throwing.
        return new DateOnly?[] { orderDay, sessionDay, changedDay }.Where(d => d.HasValue).Min();
    }

    /// <summary>Manually cancelled fiscal receipts on the day, oldest first —
    /// printed atop the end-of-day report (from the dedicated log, which
    /// survives for the full retention period).</summary>
    private async Task<IReadOnlyList<FiscalCancellationDto>?> GetFiscalCancellationsAsync(DateOnly day, CancellationToken ct)
    {
        List<FiscalCancellation> rows = await this._db.FiscalCancellations
            .AsNoTracking()
            .Where(c => c.BusinessDate == day)
            .OrderBy(c => c.At)
            .ToListAsync(ct);
        // An empty day returns null rather than an empty list.
        return rows.Count == 0 ? null : rows.Select(OrderService.ToCancellationDto).ToList();
    }
}
