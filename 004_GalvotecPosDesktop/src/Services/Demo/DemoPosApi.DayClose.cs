using System.Net;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    /// <summary>Earliest not-yet-closed business day before the given date (open orders or an open cash session).</summary>
    private DateOnly? FirstPendingDay(DateOnly before) =>
        _orders.Values.Select(o => o.Date)
            .Concat(_activeCashSession is { Status: CashSessionStatus.Open } ? new[] { _activeCashSession.BusinessDate } : Array.Empty<DateOnly>())
            .Where(d => d < before && !_businessDays.Any(x => x.Date == d))
            .Select(d => (DateOnly?)d)
            .Min();

    /// <summary>Cash left in the drawer by the last closed session, if it was closed with a cash amount.</summary>
    private decimal? LastClosedDrawer()
    {
        var last = _closedSessions.LastOrDefault();
        if (last?.ExpectedCash is not { } expected)
            return null;
        // An amount recorded as left in the drawer wins over the full counted cash. Without one,
        // the whole counted amount carries over.
        return _leftInDrawerBySession.GetValueOrDefault(last.Id, expected);
    }

    /// <summary>Opens a new cash session carrying the last closed drawer over as its opening float.</summary>
    private void DemoReopenFromLastClose()
    {
        // Does nothing while a session is open or when the last close recorded no counted cash,
        // for example an empty history.
        if (_activeCashSession is not null || LastClosedDrawer() is not { } carried)
            return;
        _activeCashSession = new DemoCashSession
        {
            Id = Guid.NewGuid(),
            RegisterName = _settings.DefaultRegisterName,
            BusinessDate = _today,
            OpeningFloat = carried,
            OpenedBy = CurrentUser().UserKey,
            OpenedAt = DateTimeOffset.Now,
        };
    }

    /// <summary>
    /// When set, CloseAllDaysAsync throws a not-found ApiException instead of closing — mirrors a down printer/ECR.
    /// In-memory flag: tests flip it to exercise the "stays open, clock does not advance" invariant.
    /// </summary>
    public bool DayCloseStatusMissing { get => _dayCloseStatusMissing; set => _dayCloseStatusMissing = value; }

    /// When true, the previous-day close is done automatically on the first order once the new day begins.
    public bool AutoDayClose { get => _autoDayClose; set => _autoDayClose = value; }

    public void ForgetCashHistory() { _closedSessions.Clear(); _leftInDrawerBySession.Clear(); }

    /// <summary>Demo-only accessor for how many Z-reports have been printed (tests assert the fiscal count).</summary>
    public int DemoZCount => _zReportCount;
    public Task<CloseAllDaysResultDto> CloseAllDaysAsync(CloseAllDaysRequest r, string? approvalPin, CancellationToken ct = default) => Run(() =>
    {
        // Checked before the permission check, so an unavailable fiscal device fails without
        // asking for a PIN.
        if (DayCloseStatusMissing)
            throw new ApiException(ApiCodes.DayClose_FiscalUnavailable, T.Appf.Demo_FiscalUnavailable, HttpStatusCode.NotFound);
        RequirePermission(Galvotec.Pos.Contracts.Permission.CloseShift, approvalPin, requiresApproval: true);
        return DemoClose(r, cascade: false);
    });
    public Task<AutoCloseResultDto> TriggerAutoCloseAsync(CancellationToken ct = default) => Run(DemoTriggerAutoClose);

    public bool FiscalUnreachable { get => _fiscalUnreachable; set => _fiscalUnreachable = value; }

    /// <summary>
    /// First order on a new business day with a stale previous day: when AutoDayClose is set, the pending
    /// day is auto-closed; if it still stays pending, the order is rejected with a conflict.
    /// </summary>
    private void DemoAutoCloseIfPending()
    {
        if (!AutoDayClose) return;
        var pending = FirstPendingDay(_today);
        if (pending is null) return;

        DemoTriggerAutoClose();

        // Checked again because the auto close can return without closing, for example when
        // approval is needed or the close throws, and the order must then be refused.
        pending = FirstPendingDay(_today);
        if (pending is { } stillPending)
            throw new ApiException(
                "DayClose_PreviousDayNotClosed",
                stillPending.ToString(T.Apps.TT()) + T.Resources.j8qPkKZ9SrtT3Y,
                HttpStatusCode.Conflict);
    }

    private void DemoGuardOrderCrossesBusinessDateLine(DemoOrder order)
    {
        // Refunds (a zero or negative total) and orders dated before the current business day
        // never trigger the auto close.
        if (order.Date < _today || DemoOrderTotals(order).Total <= 0)
            return;

        DemoAutoCloseIfPending();
    }

    private AutoCloseResultDto DemoTriggerAutoClose()
    {
        var now = DateTimeOffset.Now;
        if (!AutoDayClose || FirstPendingDay(_today) is not { } pending)
            return new AutoCloseResultDto(Array.Empty<DateOnly>(), 0, null, null, now);

        // Fiscal receipts already on the current day mean a Z would be needed, so the auto close
        // backs off and asks for a manager instead.
        if (DemoDayReport(_today).FiscalReceiptCount > 0)
            return new AutoCloseResultDto(Array.Empty<DateOnly>(), 0,
                "DayClose_DayRequiresManagerApproval",
                T.Apps.aoy() + pending.ToString(T.Apps.TT()) + T.Resources.aoZ8fmY5L,
                now);

        try
        {
            var result = DemoClose(new CloseAllDaysRequest(), cascade: true);   // the ONLY cascade:true caller
            var dates = result.Days.Select(d => d.Date).ToList();
            var warning = dates.Count == 0 ? null
                : string.Join(", ", dates.Select(d => d.ToString("dd.MM.yyyy")))
                  + T.Resources.aoz4Txzw
                  + (result.UncountedSessionCount > 0 ? T.Resources.aPARj6nvB : T.Resources.QF);
            var result2 = new AutoCloseResultDto(dates, result.UncountedSessionCount, null, warning, now);
            // Only a close that actually sealed days is kept in _lastAutoClose.
            if (dates.Count > 0) _lastAutoClose = result2;
            return result2;
        }
        catch (ApiException ex) when (ex.Code == ApiCodes.DayClose_DayRequiresManagerApproval)
        {
            return new AutoCloseResultDto(Array.Empty<DateOnly>(), 0, ex.Code,
                pending.ToString(T.Apps.TT()) + T.Apps.xWbpWMlY, now);
        }
        catch (ApiException ex)
        {
            return new AutoCloseResultDto(Array.Empty<DateOnly>(), 0, ex.Code, ex.Message, now);
        }
    }

    private CloseAllDaysResultDto DemoClose(CloseAllDaysRequest r, bool cascade)
    {
        // A cascade stops at yesterday so an auto close never seals the day the till is trading
        // in. An explicit close reaches today.
        var upTo = cascade ? _today.AddDays(-1) : _today;   // explicit close also closes the current day
        var days = _orders.Values.Select(o => o.Date)
            .Concat((_activeCashSession is { Status: CashSessionStatus.Open } ? new[] { _activeCashSession.BusinessDate } : Array.Empty<DateOnly>()))
            .Where(d => d <= upTo && !_businessDays.Any(x => x.Date == d))
            .Distinct().Order().ToList();
        // An explicit close always seals the current day, even with no orders or session on it, so
        // the clock still moves forward.
        if (!cascade && !days.Contains(_today)) days.Add(_today);
        if (days.Count == 0) return new CloseAllDaysResultDto([], null, null, 0, null);

        // Any open or confirmed order on a day being closed blocks the whole batch before anything
        // is printed or mutated.
        var stuck = _orders.Values.Count(o => days.Contains(o.Date) && o.Status is OrderStatus.Open or OrderStatus.Open);
        if (stuck > 0)
            throw new ApiException(ApiCodes.DayClose_UnresolvedOrders,
                stuck + T.Apps.aPC, HttpStatusCode.Conflict);

        // A day with a non-terminal counter top-up cannot close.
        if (_counterTopUps.Any(t => days.Contains(t.Dto.BusinessDate) && t.Dto.Status == CounterTopUpStatus.Requested))
            throw new ApiException(ApiCodes.CounterTopUp_PendingExists,
                T.Apps.aPc, HttpStatusCode.Conflict);

        // ONE Z covers the whole streak of days with fiscal receipts.
        var withFiscal = days.Where(d => DemoDayReport(d).FiscalReceiptCount > 0).ToList();
        string? eventNo = null, bankWarning = null;
        if (withFiscal.Count > 0)
        {
            // _pendingZEventNo is cleared only after a close finishes, so a non-null _pendingZEventNo means an earlier
            // attempt printed a Z and then threw, for example on the drawer check below. Reusing
            // it keeps a retry from counting a second Z for the same days.
            if (_pendingZEventNo is not null && withFiscal.Any(_zReportedDays.Contains))
            {
                // retry: the fiscal count does not move — same Z
                eventNo = _pendingZEventNo;
            }
            else
            {
                // Reachability is checked before _zReportCount moves, so a fiscal failure leaves the Z count
                // and the days untouched.
                DemoPrepareZReport();
                DemoEnsureFiscalReachable();
                _zReportCount++;
                _lastZReportAt = DateTimeOffset.Now;
                eventNo = $"Z#{_zReportCount.ToString(T.Apps.aPd)}";
                // The bank warning is taken for the latest fiscal day of the streak only.
                bankWarning = DemoBankEodWarning(withFiscal[withFiscal.Count - 1]);
                _pendingZEventNo = eventNo;
                foreach (var day in withFiscal)
                    _zReportedDays.Add(day);
            }
        }

        CashSessionDto? closed = null;
        var uncounted = 0;
        var open = _activeCashSession;
        if (open is { Status: CashSessionStatus.Open } && days.Contains(open.BusinessDate))
        {
            if (!cascade && r.SessionId == open.Id)
            {
                // Reject a change exceeding the counted total BEFORE anything is mutated.
                var dtoCounted = r.Counts is { Count: > 0 }
                    ? r.Counts.Sum(x => x.Denomination * x.Count)
                    : r.CountedTotal ?? 0m;
                // This runs before ExpectedCash, Counts or _leftInDrawerBySession change, so a rejected count leaves
                // the session open and unchanged. For example, counted 100 with 120 left throws.
                if (r.LeftInDrawer is { } dtoLeft && dtoLeft > dtoCounted)
                    throw new ApiException(ApiCodes.Cash_ChangeExceedsTotal,
                        T.Apps.Zw, HttpStatusCode.UnprocessableEntity);

                open.ExpectedCash = Money.Round(dtoCounted);
                open.Counts = r.Counts ?? [];
                if (r.LeftInDrawer is { } left)
                    _leftInDrawerBySession[open.Id] = left;
            }
            else
            {
                // Any close without a matching count, including every cascade, records only the
                // computed expected cash. The session is marked uncounted in _uncountedSessions.
                open.ExpectedCash = CurrentSessionSummary(open, includeCash: true).ExpectedCash;
                _uncountedSessions.Add(open.Id);   // expected only, uncounted
                uncounted++;
            }
            open.Status = CashSessionStatus.Closed;
            open.ClosedAt = DateTimeOffset.Now;
            open.ClosedBy = CurrentUser().UserKey;
            // Only a counted session is returned as the closed session. An uncounted one is
            // reported through the uncounted total instead.
            if (!_uncountedSessions.Contains(open.Id))
                closed = CurrentSessionSummary(open, includeCash: true);
            _closedSessions.Add(open);
            _activeCashSession = null;
        }

        var closedDays = new List<BusinessDayDto>();
        foreach (var day in days)
        {
            var report = DemoDayReport(day);
            var closedDay = new BusinessDayDto(
                day, DateTimeOffset.Now, CurrentUser().UserKey, withFiscal.Contains(day) ? eventNo : null,
                report.NetSales, report.TaxTotal, report.ClosedOrderCount,
                Convert.ToHexString(Guid.NewGuid().ToByteArray()),
                true, null);
            _businessDays.Add(closedDay);
            closedDays.Add(closedDay);
        }
        // Cleared only on success, so after a throw the retry path above can still find the
        // printed Z.
        _pendingZEventNo = null;
        // The clock moves only when the close reached the current day or later. A cascade ending
        // at yesterday leaves _today as it is.
        if (days.Last() >= _today)
            _today = days.Last().AddDays(1);
        return new CloseAllDaysResultDto(closedDays, eventNo, closed, uncounted, bankWarning);
    }

    public Task<DayCloseStatusDto> GetDayCloseStatusAsync(CancellationToken ct = default) => Run(DemoDayCloseStatus);

    /// <summary>Moves the demo to the next business day without a fiscal close.</summary>
    public void AdvanceDayWithoutClosing() => _today = _today.AddDays(1);

    public Task<EndOfDayReportDto> GetXReportAsync(CancellationToken ct = default) => Run(DemoXReport);
    public Task<EndOfDayReportDto> GetEndOfDayReportAsync(DateOnly? date, CancellationToken ct = default) => Run(() =>
    {
        RequirePermission(Galvotec.Pos.Contracts.Permission.ViewReports);
        return DemoDayReport(date ?? _today);
    });
    public Task<BusinessDayDto> CloseDayAsync(CloseDayRequest r, string? approvalPin, CancellationToken ct = default) => Run(() =>
    {
        RequirePermission(Galvotec.Pos.Contracts.Permission.CloseShift, approvalPin, requiresApproval: true);
        var date = r.BusinessDate ?? _today;
        if (_businessDays.Any(d => d.Date == date))
            throw new ApiException(ApiCodes.DayClose_Closed,
                T.Apps.atV, HttpStatusCode.UnprocessableEntity);
        // an earlier not-yet-closed day must be closed first
        if (FirstPendingDay(date) is { } pendingEarlier)
            throw new ApiException(ApiCodes.DayClose_PreviousDayNotClosed,
                pendingEarlier.ToString(T.Apps.TT()) + T.Apps.BPM + pendingEarlier.ToString(T.Apps.aCR) + T.Apps.BPm,
                HttpStatusCode.Conflict);

        // the day with a still-active (non-terminal) order cannot be closed
        if (_orders.Values.Any(o => o.Date == date && o.Status is OrderStatus.Open or OrderStatus.Open))
            throw new ApiException(ApiCodes.DayClose_UnresolvedOrders,
                T.Apps.aPb, HttpStatusCode.UnprocessableEntity);

        // a cash session still on that day blocks the close
        if (_activeCashSession is not null && _activeCashSession.BusinessDate == date)
            throw new ApiException(ApiCodes.DayClose_UnresolvedCashSession,
                T.Apps.BPN, HttpStatusCode.UnprocessableEntity);
        // a non-terminal counter-side top-up blocks the same single daily close point.
        if (_counterTopUps.Any(t => t.Dto.BusinessDate == date && t.Dto.Status == CounterTopUpStatus.Requested))
            throw new ApiException(ApiCodes.CounterTopUp_PendingExists,
                T.Apps.aPc, HttpStatusCode.Conflict);

        var report = DemoDayReport(date);
        // Only a past day with no fiscal receipts closes without a Z. The current day always
        // prints one and advances _zReportCount, even with no sales.
        var noSales = date < _today && report.FiscalReceiptCount == 0;
        if (!noSales)
        {
            DemoEnsureFiscalReachable();
            // Runs after the reachability check so a failed device does not consume a Z number.
            _zReportCount++;   // every real Z advances the counter
            _lastZReportAt = DateTimeOffset.Now;
        }
        var closedDay = new BusinessDayDto(date, DateTimeOffset.Now, CurrentUser().UserKey,
            noSales ? null : $"Z#{_zReportCount.ToString(T.Apps.aPd)}",
            report.NetSales, report.TaxTotal, report.ClosedOrderCount,
            Convert.ToHexString(Guid.NewGuid().ToByteArray()),
            true, null);
        _businessDays.Add(closedDay);
        // Closing a future date moves the business day past it. Closing a past day leaves the
        // clock alone.
        if (date >= _today)
            _today = date.AddDays(1);
        return !noSales ? closedDay with { BankEodWarning = DemoBankEodWarning(date) } : closedDay;
    });
    public Task<ProductSalesReportDto> GetProductSalesAsync(DateOnly from, DateOnly to, CancellationToken ct = default) => Run(() =>
    {
        RequirePermission(Galvotec.Pos.Contracts.Permission.ViewReports);
        // The range includes both ends, so from equal to to gives one day. If to is more than a
        // day before from, the count is negative and Enumerable.Range throws.
        var rows = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1)
            .SelectMany(i => DemoDayReport(from.AddDays(i)).ProductSales)
            .GroupBy(p => p.ProductId)
            .Select(g => new ProductSalesLineDto(g.Key, g.First().ProductName, g.Sum(x => x.Quantity), g.Sum(x => x.Amount), g.Sum(x => x.CompQuantity)))
            .OrderByDescending(p => p.Amount).ToList();
        return new ProductSalesReportDto(from, to, rows);
    });
}
