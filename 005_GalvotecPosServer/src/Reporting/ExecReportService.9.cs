using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Kitchen;
using Galvotec.Pos.Core.Order;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Core.Tables;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    public async Task<StaffReportDto> GetStaffAsync(ExecReportFilter requested, CancellationToken ct = default)
    {
        var (filter, _) = await NormalizeAsync(requested, ct);
        var settings = await storage.GetAsync(db, ct);
        var trialing = license.IsTrial;

        var from = filter.From;
        var to = filter.To;
        var current = await StaffAsync(filter, from, to, trialing, ct);

        Dictionary<Guid, StaffData>? previous = null;
        // The previous range is computed with ComparisonMode.None passed in, and nothing is
        // compared when it yields no range.
        if (filter.Compare != ComparisonMode.None && PreviousRange(filter, ComparisonMode.None) is { } range)
        {
            previous = await StaffAsync(filter, range.Item1, range.Item2, trialing, ct);
        }

        var staffIds = current.Keys.ToList();
        var lookup = await db.Users.AsNoTracking().Include(u => u.Role).Where(u => staffIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);

        // Ties on net sales are broken by name in the current culture, so the ranking order is
        // stable between calls.
        var rows = current.Values.OrderByDescending(a => a.Net)
            .ThenBy(a => a.OrderName, StringComparer.CurrentCulture).ToList();
        var totalNet = rows.Sum(a => a.Net);
        // Shares are computed on net sales clamped at zero, so an employee with negative net
        // (refunds exceeding sales) takes a 0 share instead of shrinking everyone else's.
        var shares = ExecMoney.Percentages(rows.Select(a => Math.Max(0m, a.Net)).ToList());
        var list = rows.Select((a, i) => new StaffRowDto(a.OrderName,
            lookup.TryGetValue(a.OrderId, out var staffUser) ? staffUser.Role?.Name ?? "-" : "-",
            a.Net, a.Orders, shares[i], ExecDelta.Against(a.Net, previous?.TryGetValue(a.OrderId, out var p) == true ? p.Net : null))).ToList();
        return new StaffReportDto(settings.CurrencyCode, filter, totalNet, rows.Sum(a => a.Orders), list);
    }

    public async Task<ExecSummaryDto> GetSummaryAsync(ExecReportFilter requested, CancellationToken ct, System.Security.Claims.ClaimsPrincipal user)
    {
        var (filter, _) = await NormalizeAsync(requested, ct);
        var settings = await storage.GetAsync(db, ct);
        bool trialing = license.IsTrial;
        // With no explicit granularity, one is derived from the length of the date range.
        var granularity = filter.Granularity ?? ExecPeriods.DefaultGranularity(filter.From, filter.To);

        var current = await PeriodAsync(filter, filter.From, filter.To, granularity, trialing, ct);
        ExecPeriodData? previous = null;
        if (filter.Compare != ComparisonMode.None
            && PreviousRange(filter, ComparisonMode.None) is { } range)
        {
            // A license failure on the comparison range only drops the comparison; the
            // current-period figures are still returned.
            try { previous = await PeriodAsync(filter, range.Item1, range.Item2, granularity, trialing, ct); }
            catch (LicenseRequiredException) { previous = null; }
        }

        // Maps product id to category id; category names are resolved separately for the share
        // breakdown.
        var prodNames = await db.Products.AsNoTracking().Select(p => new { p.Id, p.CategoryId })
            .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);
        var catNames = await db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name ?? "", ct);

        var kpis = ExecKpis.Compute(current.Sales, current.Waste, current.Pauses, previous?.Sales, previous?.Waste, previous?.Pauses);
        var top = ExecSalesData.TopProducts(current.Sales);
        var forecast = await BuildForecastAsync(ct);
        var alerts = await alerts_.ComputeAsync(ct);

        return new ExecSummaryDto(settings.CurrencyCode, filter, kpis,
            current.Sales.BucketLabels.Select((l, i) => new SeriesPointDto(l, current.Sales.RevenueByBucket[i])).ToList(),
            current.Sales.BucketLabels.Select((l, i) => new { l, i })
                .Where(x => current.Sales.CustomersByBucket[x.i] > 0)
                .Select(x => new SeriesPointDto(x.l, current.Sales.CustomersByBucket[x.i])).ToList(),
            current.Sales.Heatmap,
            ExecSalesData.CategoryShares(current.Sales, prodNames, catNames),
            top, forecast, alerts);
    }
}
