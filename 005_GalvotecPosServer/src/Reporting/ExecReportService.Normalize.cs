/*
 * Fills in a report filter's missing dates, rejects reversed or overlong ranges, and returns the
 * adjusted filter with the business date.
 */
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    internal async Task<(ExecReportFilter Req, DateOnly Today)> NormalizeAsync(ExecReportFilter f, CancellationToken ct)
    {
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        // A missing bound copies the other, so setting only To gives a one-day range; with both
        // missing, each bound becomes the business date.
        var from = f.From != default ? f.From : (f.To != default ? f.To : today);
        var to = f.To != default ? f.To : (f.From != default ? f.From : today);
        if (from > to || ReportPeriods.DayCount(from, to) > MaxRangeDays)
            throw new DomainException(ExecSalesData.RangeTooWide);
        return (f with { From = from, To = to }, today);
    }
}
