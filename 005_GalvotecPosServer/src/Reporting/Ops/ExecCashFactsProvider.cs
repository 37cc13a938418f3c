/*
 * Summarises the current month's closed cash register sessions for the executive report. Sessions
 * dated from the month bucket start through today are loaded once. From them it derives the total
 * shortage, the opener with the largest shortage, and how many sessions exceed the configured
 * difference threshold.
 */
using Galvotec.Pos.Core;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting.Ops;

public sealed class ExecCashFactsProvider : IExecCashFactsProvider
{
    private readonly PosDbContext _db;
    private readonly ExecReportSettingsService _settings;

    public ExecCashFactsProvider(PosDbContext db, ExecReportSettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    public async Task<ExecCashFacts> GetAsync(DateOnly today, CancellationToken ct)
    {
        var s = await _settings.GetAsync(ct);
        var threshold = s.CashDifferenceThreshold;
        var monthStart = ReportPeriods.BucketStart(today, ChartGranularity.Month);

        var monthClosed = await _db.CashRegisterSessions.AsNoTracking()
            .Where(cs => cs.Status == CashSessionStatus.Closed
                && cs.BusinessDate >= monthStart
                && cs.BusinessDate <= today)
            .Select(cs => new { cs.OpenedByUserId, cs.OpenedByName, cs.Difference })
            .ToListAsync(ct);

        // Only negative differences count, and the sign is flipped, so differences of -5, -3 and
        // +4 give a shortage of 8.
        var shortage = -monthClosed.Where(r => r.Difference < 0).Sum(r => r.Difference);
        // Groups shortages by opening user and keeps the user with the largest total; the name
        // comes from that user's first session row.
        var repeat = monthClosed.Where(r => r.Difference < 0)
            .GroupBy(r => r.OpenedByUserId)
            .Select(g => new { Name = g.First().OpenedByName, Total = -g.Sum(r => r.Difference) })
            .OrderByDescending(x => x.Total)
            .FirstOrDefault();

        return new ExecCashFacts(
            shortage,
            repeat?.Name,
            monthClosed.Count(r => Math.Abs(r.Difference) > threshold),
            threshold);
    }
}
