/*
 * Resolves report date ranges, loads fiscal returns paired with their orders, and reprints a
 * stored end-of-day report. ResolveRangeAsync fills missing bounds from the business date given by
 * _clock and caps the span. LoadReturnsAsync reads the returns in a range and joins each one to
 * its order. PrintEndOfDayAsync picks a business day and sends its saved report JSON to the
 * printer.
 */
using System.Globalization;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// A missing end defaults to the business date, and a missing start defaults to the end, so
    /// passing neither gives a single day. The span is counted in whole days: with maxDayDiff 6, a
    /// start on day 10 and an end on day 16 passes, but an end on day 17 throws.
    /// </summary>
    public async Task<(DateOnly From, DateOnly To)> ResolveRangeAsync(DateOnly? to, DateOnly? from, int maxDayDiff, CancellationToken ct)
    {
        var bd = await _clock.GetBusinessDateAsync(_db, ct);
        var end = to ?? bd;              // boş gelirse iş günü
        var start = from ?? end;         // boş gelirse aynı gün
        // start > end veya aralık > maxDayDiff → DomainException.
        if (start > end || (end.DayNumber - start.DayNumber) > maxDayDiff)
            throw new DomainException(ServerStrings.ReportRangeInvalid);
        return (start, end);
    }

    private async Task<IReadOnlyList<ReportReturn>> LoadReturnsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var returns = await _db.FiscalReturns.AsNoTracking()
            .Where(r => r.BusinessDate >= from && r.BusinessDate <= to)
            .ToListAsync(ct);
        if (returns.Count == 0)
            return Array.Empty<ReportReturn>();

        var ids = returns.Select(r => r.OrderId).Distinct().ToList();
        var includeTrial = _license.Current.IsTrial;   // trial değilse trial satışları dahil olmasın
        var orders = await _db.Orders.AsNoTracking()
            .Include(o => o.Lines)
            .Include(o => o.Payments)
            .Where(o => ids.Contains(o.Id) && (includeTrial || !o.IsTrialSale))
            .AsSplitQuery()
            .ToDictionaryAsync(o => o.Id, ct);

        return returns
            .Where(r => orders.ContainsKey(r.OrderId))
            .Select(r => ToReportReturn(r, orders[r.OrderId]))
            .ToList();
    }

    public async Task<BusinessDayDto> PrintEndOfDayAsync(PrintEndOfDayRequest request, CancellationToken ct)
    {
        var ctxOp = await _contexts.CreateAsync(SystemUser.Id, false, ct);
        if (!ctxOp.Has(Permission.ViewReports) && !ctxOp.Has(Permission.ViewReports))
            throw new PermissionDeniedException(Permission.ViewReports);

        var query = _db.BusinessDays.AsNoTracking();
        // With no date requested, the latest business day by date is chosen.
        var target = request.BusinessDate is { } targetDate
            ? await query.FirstOrDefaultAsync(b => b.Date == targetDate, ct)
            : await query.OrderByDescending(b => b.Date).FirstOrDefaultAsync(ct);

        if (target is null)
            throw new NotFoundException(ServerStrings.BusinessDayNotFound, request.BusinessDate?.ToString(DateTimeFormatInfo.InvariantInfo.ShortDatePattern) ?? ServerStrings.GenericNone);

        // Saklanmış rapordan kopya — tarih aralığı yok.
        var report = JsonSerializer.Deserialize<EndOfDayReportDto>(target.ReportJson, PosJson.Options);

        await _printer.PrintEndOfDayAsync(report, target.FiscalZReportNo, target.ClosedByName, target.ClosedAt, ct);
        _logger.LogInformation("Gün sonu raporu yeniden yazdırıldı: {BusinessDate} ({UserName})", target.Date, ctxOp.UserName);

        return Mapping.ToDto(target);
    }
}
