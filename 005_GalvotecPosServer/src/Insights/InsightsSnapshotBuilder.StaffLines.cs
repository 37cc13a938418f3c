/*
 * Builds the ranked staff list for an insights snapshot. Candidate user ids come from three
 * sources: users on shift (only in live mode), users with sales in the end-of-day report, and the
 * supplied actors. Each distinct id becomes a line through LineFor, and lines with an empty
 * display name are dropped. The rest are sorted and capped at MaxStaff.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

public sealed partial class InsightsSnapshotBuilder
{
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<InsightsStaffLine>> BuildStaffLinesAsync(
        Galvotec.Pos.Contracts.Reports.EndOfDayReportDto eod,
        System.DateOnly day,
        System.Collections.Generic.IEnumerable<System.Guid> actors,
        bool live,
        int dayStartHour,
        System.Threading.CancellationToken ct)
    {
        // Only active users, with their roles, are loaded. This list is passed to LineFor to
        // resolve each id.
        var users = await _db.Users.AsNoTracking().Include(static x => x.Role).Where(static x => x.IsActive)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var onShift = new System.Collections.Generic.HashSet<System.Guid>();
        if (live)
        {
            var start = new System.DateTimeOffset(day.ToDateTime(new System.TimeOnly(System.Math.Clamp(dayStartHour, 0, 23), 0)), _time.GetLocalNow().Offset);
            // Zakres SQL + DISTINCT najpierw WaiterUserId (mniej pełnych wierszy do RAM), potem kasjerzy.
            var waitersSql = _db.Orders.AsNoTracking()
                .Where(x => x.BusinessDate == day)
                .Select(static x => x.WaiterUserId)
                .Distinct();
            var waiters = await waitersSql
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var cashiers = await _db.CashRegisterSessions.AsNoTracking()
                .Where(x => x.BusinessDate == day && x.Status == CashSessionStatus.Open)
                .Select(static x => x.OpenedByUserId)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // A waiter or cashier counts as on shift only if they are also an active user.
            foreach (var u in users.Where(o => waiters.Contains(o.Id) || cashiers.Contains(o.Id)))
            {
                onShift.Add(u.Id);
            }
        }

        // ToDictionary throws if the report lists the same UserId twice.
        var sales = eod.UserSales.ToDictionary(static x => x.UserId);
        var salt = GetBranchKey();

        var pool = onShift.Concat(sales.Keys).Concat(actors);
        // Distinct keeps one line per id even when an id appears in several sources. For example,
        // an on-shift user with 0 sales still ranks above an off-shift user with 500.
        var lines = pool.Distinct()
            .Select(id => LineFor(id, users, onShift, sales, salt))
            .Where(static x => x.DisplayName.Length > 0)
            .OrderByDescending(static x => x.OnShift)
            .ThenByDescending(static x => x.NetSales)
            .ThenBy(static x => x.DisplayName)
            .Take(MaxStaff)
            .ToList();
        return lines;
    }
}
