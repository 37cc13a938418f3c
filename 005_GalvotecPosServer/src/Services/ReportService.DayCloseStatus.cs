/*
 * Builds the day-close status for the caller. It checks permissions, takes the business date from
 * the clock, and uses the earliest unclosed day as the open day, or today if there is none. It
 * counts paid checks and collects register names for that open day, and flags the result as
 * retroactive if a checked day already has a closing event. It then adds the last close timestamps
 * and returns everything in one DTO.
 */
using Galvotec.Pos.Core;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Contracts.Reports;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Gün kapanış durumu: iş günü, açık kalan gün, sipariş sayısı, onaylanmamış
    /// siparişler, önerilen açılış kasası ve son kapanış zamanları.
    /// Manager+ ya da onaylı erişim gerekir.
    /// </summary>
    public async Task<DayCloseStatusDto> GetDayCloseStatusAsync(CancellationToken ct)
    {
        OpContext ctx = await _contexts.CreateAsync(DayCloseOperations.ReadStatus, false, ct);
        // Holding either CloseShift or ManageSettings counts as a full manager.
        bool isFullManager = ctx.Has(Permission.CloseShift)
                             || ctx.Has(Permission.ManageSettings)
                             || ctx.Has(Permission.ManageSettings);
        // Callers who need approval to close the day may still read the status, but only full
        // managers get a proposed opening cash.
        if (!isFullManager && !ctx.ApprovalRequiredFor.Contains(Permission.CloseShift))
            throw new PermissionDeniedException(Permission.CloseShift);

        var today = await _clock.GetBusinessDateAsync(_db, ct);
        DateOnly? unclosed = await GetEarliestUnclosedDayAsync(today, ct);
        var openDay = unclosed ?? today;
        bool isRetroactive = false;

        // Holds the pending day and then today, without a duplicate when they are equal.
        var daysWithData = unclosed is { } pendingDay ? new List<DateOnly> { pendingDay } : new List<DateOnly>();
        if (!daysWithData.Contains(today)) daysWithData.Add(today);
        foreach (var d in daysWithData)
        {
            // The first closing event found on either day marks the status retroactive, and the
            // loop stops there.
            if (await HasClosingEventAsync(d, ct))
            {
                isRetroactive = true;
                break;
            }
        }

        int orderCount = await PaidCheckCountAsync(openDay, ct);
        var unapprovedOrderIds = await OpenRegisterNamesAsync(openDay, ct);

        // Stays null for callers who are allowed in only because their role needs approval.
        decimal? proposedOpeningCash = null;
        if (isFullManager)
        {
            proposedOpeningCash = await _cash.CarryOverCashAsync(ct);
        }

        var lastAutoClose = await TryReadAutoCloseAsync(ct);
        // This reads the last closed order for today, not for the open day.
        DateTimeOffset? lastOrderClosedAt = await _db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate == today && o.ClosedAt != null)
            .MaxAsync(o => o.ClosedAt, ct);
        // The cast to a nullable type makes an empty table give null.
        DateTimeOffset? lastDayClosedAt = await _db.BusinessDays.AsNoTracking()
            .MaxAsync(b => (DateTimeOffset?)b.ClosedAt, ct);

        return new DayCloseStatusDto(
            today,
            openDay,
            unclosed,
            orderCount,
            unapprovedOrderIds,
            isRetroactive,
            proposedOpeningCash,
            lastAutoClose,
            lastOrderClosedAt,
            lastDayClosedAt);
    }
}
