/*
 * Builds the staff sales report from per-person totals for the filter's range, plus a prior range
 * when comparison is requested and one is available. Totals are joined with user records for names
 * and roles, ranked, and turned into rows with averages, shares and previous-period figures.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    public async Task<StaffReportDto> GetStaffAsync(ExecReportFilter requested, CancellationToken ct = default)
    {
        var (filter, _) = await NormalizeAsync(requested, ct);
        var settings = await _settings.GetAsync(_db, ct);
        var trialing = _license.IsTrial;

        var from = filter.From;
        var to = filter.To;
        var current = await StaffTotalsAsync(filter, from, to, trialing, ct);

        Dictionary<Guid, StaffTotals>? previous = null;
        if (filter.Compare != ComparisonMode.None && CurrentComparisonRange(filter, ComparisonMode.None) is { } range)
        {
            previous = await StaffTotalsAsync(filter, range.Item1, range.Item2, trialing, ct);
        }

        var staffIds = current.Keys.ToList();
        // Only ids present in the current totals are loaded; a missing user shows "-" for name and
        // role.
        var lookup = await _db.Users.AsNoTracking().Include(u => u.Role).Where(u => staffIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        var rows = current.Values.OrderByDescending(a => a.Net)
            .ThenBy(a => a.Name, StringComparer.CurrentCulture).ToList();
        var totalNet = rows.Sum(a => a.Net);
        // Negative nets are clamped to zero, so no row gets a negative share; index i matches this
        // ordering.
        var shares = ExecMoney.Percentages(rows.Select(a => Math.Max(0m, a.Net)).ToList());
        // Average is net over orders, rounded, e.g. 250 over 4 orders gives 62.5; zero orders
        // gives 0 instead of dividing by zero.
        var list = rows.Select((a, i) => new StaffRowDto(a.UserId,
            a.Name ?? (lookup.TryGetValue(a.UserId, out var named) ? named.Name : "-"),
            lookup.TryGetValue(a.UserId, out var staffUser) ? staffUser.Role?.Name ?? "-" : "-",
            a.Orders, a.Guests, a.Net, a.Orders == 0 ? 0m : MoneyMath.Round(a.Net / a.Orders), shares[i],
            a.CompTotal, a.CompCount, a.VoidTotal, a.VoidCount, a.DiscountTotal,
            previous?.TryGetValue(a.UserId, out var p) == true ? p.Net : null,
            previous?.TryGetValue(a.UserId, out var po) == true ? po.Orders : null)).ToList();
        return new StaffReportDto(settings.CurrencyCode, filter, totalNet, rows.Sum(a => a.Orders), list);
    }
}
