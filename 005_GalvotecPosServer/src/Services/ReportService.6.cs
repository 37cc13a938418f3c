using Galvotec.Pos.Core;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Operations;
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
        // The context is built with required: false, so callers without a full grant still get
        // through here and are filtered by the check below.
        OpContext ctx = await _ctx.CreateAsync(PinEndpoint.EzanCloseOutTrigger, required: false, ct);
        bool isFullManager = ctx.Has(Permission.EzanCloseOut)
                             || ctx.Has(Permission.Manage)
                             || ctx.Has(Permission.ManagerOverride);
        // Callers who need approval for EzanCloseOut may still read the status, but only full
        // managers get a proposed opening cash.
        if (!isFullManager && !ctx.ApprovalRequiredFor.Contains(Permission.EzanCloseOut))
            throw new PermissionDeniedException(Permission.EzanCloseOut);

        var today = await _businessDay.GetBusinessDateAsync(_db, ct);
        DateOnly? unclosed = await FindUnclosedDayBeforeAsync(today, ct);
        // An earlier day left open takes priority over today, so counts and unapproved orders
        // refer to that day.
        var openDay = unclosed ?? today;
        bool isRetroactive = false;

        var daysWithData = await CollectDaysWithDataAsync(today, ct);
        // Today is always checked for pending work, even when no data has been collected for it
        // yet.
        if (!daysWithData.Contains(today)) daysWithData.Add(today);
        foreach (var d in daysWithData)
        {
            // One pending day is enough to mark the status retroactive, so the loop stops at the
            // first match.
            if (await HasPendingAsync(d, ct))
            {
                isRetroactive = true;
                break;
            }
        }

        int orderCount = await CountOrdersAsync(openDay, ct);
        var unapprovedOrderIds = await GetUnapprovedOrderIdsAsync(openDay, ct);

        decimal? proposedOpeningCash = null;
        if (isFullManager)
        {
            proposedOpeningCash = await _cashCarryOver.CarryOverCashAsync(ct);
        }

        var lastAutoClose = await GetLastAutoCloseResultAsync(ct);
        // This uses today, not openDay, and yields null when no order has closed.
        DateTimeOffset? lastOrderClosedAt = await _db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate == today && o.ClosedAt != null)
            .MaxAsync(o => o.ClosedAt, ct);
        // The nullable cast makes an empty table return null instead of throwing.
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
