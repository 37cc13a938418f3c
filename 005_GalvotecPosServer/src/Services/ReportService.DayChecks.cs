/*
 * Answers day-status questions for reporting: whether a business day is finalized, whether a past
 * day is still open, the stored auto-close result, and the latest fiscal activity across given
 * days, all read without change tracking.
 */
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    private async Task<bool> IsDayFinalizedAsync(DateOnly day, CancellationToken ct)
    {
        // Finalized means a business-day row exists and the day is not among days changed after
        // close, a query that also takes the license trial flag.
        return await _db.BusinessDays.AsNoTracking().AnyAsync(d => d.Date == day, ct)
            && !await BusinessDayQueries.DaysChangedAfterClose(_db, _license.Current.IsTrial, day).AnyAsync(d => d == day, ct);
    }

    private async Task<bool> IsPastDayUnfinalizedAsync(DateOnly day, CancellationToken ct)
    {
        // The date comparison runs first, so today and future days skip the database checks.
        return day < await _clock.GetBusinessDateAsync(_db, ct)
            && !await IsDayFinalizedAsync(day, ct);
    }

    private async Task<AutoCloseResultDto?> TryReadAutoCloseAsync(CancellationToken ct)
    {
        string? json = await _db.IntegrationSettings.AsNoTracking()
            .Where(s => s.Key == IntegrationSettingKeys.AutoCloseResult)
            .Select(s => s.ValueJson)
            .FirstOrDefaultAsync(ct);

        // Null when no setting row exists.
        return json == null ? null : JsonSerializer.Deserialize<AutoCloseResultDto>(json, PosJson.Options);
    }

    private async Task<DateTimeOffset?> GetLastFiscalActivityAsync(List<DateOnly> days, CancellationToken ct)
    {
        // Receipt numbers with the pending or local prefix are excluded; ClosedAt falls back to
        // UpdatedAt.
        DateTimeOffset? lastOrder = await _db.Orders.AsNoTracking()
            .Where(o => days.Contains(o.BusinessDate)
                && o.FiscalReceiptNo != null
                && !o.FiscalReceiptNo.StartsWith(FiscalReceiptPrefixes.Pending)
                && !o.FiscalReceiptNo.StartsWith(FiscalReceiptPrefixes.Local))
            .MaxAsync(o => (DateTimeOffset?)(o.ClosedAt ?? o.UpdatedAt), ct);

        DateTimeOffset? lastPayment = await _db.Orders.AsNoTracking()
            .Where(o => days.Contains(o.BusinessDate))
            .SelectMany(o => o.Payments)
            .Where(p => p.FiscalReceiptNo != null
                && !p.FiscalReceiptNo.StartsWith(FiscalReceiptPrefixes.Pending)
                && !p.FiscalReceiptNo.StartsWith(FiscalReceiptPrefixes.Local))
            .MaxAsync(p => (DateTimeOffset?)p.CreatedAt, ct);

        DateTimeOffset? lastCancellation = await _db.FiscalCancellations.AsNoTracking()
            .Where(c => days.Contains(c.BusinessDate))
            .MaxAsync(c => (DateTimeOffset?)c.At, ct);

        // Max skips nulls, so the result is null only when all three are null; for example order
        // 10:00, no payment, cancellation 11:00 gives 11:00.
        return new[] { lastOrder, lastPayment, lastCancellation }.Max();
    }
}
