/*
 * Returns the end-of-day report for a business day, either by reading the stored report or by
 * building it live. A live report is the built totals plus extra sections for the day: pre-orders,
 * fiscal cancellations, reconciliation and returns. It also checks whether a day has a closing
 * event, with receipt numbers starting with either excluded prefix not counting.
 */
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Receipt numbers starting with this or the next prefix do not count as real fiscal receipts
    /// in HasClosingEventAsync.
    /// </summary>
    private const string ExcludedReceiptPrefix1 = "<prefix-1>";
    private const string ExcludedReceiptPrefix2 = "<prefix-2>";

    // A stored report is returned as-is unless its day is flagged for a rebuild; otherwise the report is built live.
    public async Task<EndOfDayReportDto> EndOfDayAsync(DateOnly? date, CancellationToken ct)
    {
        // With no date given, the clock's current business date is used.
        var day = date ?? await _clock.GetBusinessDateAsync(_db, ct);
        var row = await _db.BusinessDays.AsNoTracking().FirstOrDefaultAsync(d => d.Date == day, ct);
        // A stored row is reused only if its day is not among the days changed after close, and
        // that query also depends on the trial licence flag.
        if (row is not null && !await BusinessDayQueries.DaysChangedAfterClose(_db, _license.Current.IsTrial, day).AnyAsync(d => d == day, ct))
            return JsonSerializer.Deserialize<EndOfDayReportDto>(row.ReportJson, PosJson.Options)!;
        var (report, split) = await BuildEndOfDayReportWithTrialsAsync(day, ct);
        // The sections are awaited one after another, and FiscalReconciliation stays null when no
        // reconciliation service is present.
        return WithTrial(Mapping.ToDto(report, false), split) with
        {
            PendingPreviousDay = await GetEarliestUnclosedDayAsync(day, ct),
            UntransferredPreOrders = await UntransferredPreOrdersAsync(day, ct),
            DismissedPreOrders = await DismissedPreOrdersAsync(day, ct),
            FiscalCancellations = await GetFiscalCancellationsAsync(day, ct),
            FiscalReconciliation = _reconciliation is null ? null : await _reconciliation.LatestAsync(day, ct),
            PartialReturnSummary = await GetFiscalReturnSummaryAsync(day, ct),
            PartialReturns = await GetFiscalReturnsAsync(day, ct)
        };
    }

    // A day counts when an order or payment carries a real fiscal receipt, or a fiscal cancellation was booked on it.
    private async Task<bool> HasClosingEventAsync(DateOnly day, CancellationToken ct) =>
        await _db.Orders.AsNoTracking().AnyAsync(o => o.BusinessDate == day
                && (o.FiscalReceiptNo != null
                        && !o.FiscalReceiptNo.StartsWith(ExcludedReceiptPrefix1)
                        && !o.FiscalReceiptNo.StartsWith(ExcludedReceiptPrefix2)
                    || o.Payments.Any(p => p.FiscalReceiptNo != null
                        && !p.FiscalReceiptNo.StartsWith(ExcludedReceiptPrefix1)
                        && !p.FiscalReceiptNo.StartsWith(ExcludedReceiptPrefix2))), ct)
            || await _db.FiscalCancellations.AsNoTracking().AnyAsync(c => c.BusinessDate == day, ct);
}
