/*
 * Closes business days at end of day. BusinessDaysToCloseAsync supplies the dates.
 * CloseAllDaysAsync then rejects the run if any date still has open orders or unresolved counter
 * top-ups. For dates with a closing event it reuses or takes one fiscal Z-report, and in one
 * transaction it closes their open till sessions and stores a JSON report snapshot per day. Steps
 * before the Z-report observe the preZ token and later steps observe ct. After the commit it
 * refreshes the clock's closed-day cache, notifies branch sync, requests a backup and, when run
 * manually, prints each day's report.
 */
using System.Text.Json;
using Galvotec.Pos.Core.Cash;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Delivery;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Integration.Fiscal;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;

using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Server.Services;

/// <summary>
/// Отчёты: конец дня и закрытие бизнес-дней.
/// </summary>
public sealed partial class ReportService
{
    // ===== Конец дня =====

    /// <summary>
    /// Закрыть все незакрытые бизнес-дни. Автомат (<paramref name="automatic"/>) закрывает дни до вчерашнего
    /// включительно. Перед закрытием снимает Z-отчёт по дням, которым он нужен (кроме пробного режима), затем
    /// в одной транзакции закрывает открытые смены этих дней и сохраняет итоги дней. Токен
    /// <paramref name="preZ"/> действует только до снятия Z-отчёта.
    /// </summary>
    /// <summary>The days up to <paramref name="upTo"/> that took sales or held a till session and have
    /// no closing yet, and the closed days that changed after their closing.</summary>
    private async Task<List<DateOnly>> BusinessDaysToCloseAsync(DateOnly upTo, CancellationToken ct)
    {
        // Trial-marked sales make a day closable only while the licence itself is trial; under a
        // full licence they are ignored.
        var includeTrial = _license.Current.IsTrial;
        // This stays an unexecuted query and is used as a subquery in both filters below, so any
        // date that already has a BusinessDays row is skipped.
        var closed = _db.BusinessDays.Select(d => d.Date);
        var orderDays = await _db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate <= upTo && (includeTrial || !o.IsTrialSale) && !closed.Contains(o.BusinessDate))
            .Select(o => o.BusinessDate).Distinct().ToListAsync(ct);
        var sessionDays = await _db.CashRegisterSessions.AsNoTracking()
            .Where(s => s.BusinessDate <= upTo && !closed.Contains(s.BusinessDate))
            .Select(s => s.BusinessDate).Distinct().ToListAsync(ct);
        // Adds already-closed days that changed after their closing, so they get reclosed.
        var changed = await BusinessDayQueries.DaysChangedAfterClose(_db, includeTrial, upTo).ToListAsync(ct);
        // Union drops duplicate dates but keeps no order, so the caller sorts the list.
        return orderDays.Union(sessionDays).Union(changed).ToList();
    }

    /// <summary>The pre-orders of reservations that arrived on the day but were not moved to an order.</summary>
    private async Task<IReadOnlyList<UntransferredPreOrderDto>> UntransferredPreOrdersAsync(DateOnly day, CancellationToken ct)
    {
        // dateAt maps a timestamp to the business date it falls in.
        var dateAt = await _clock.BusinessDateAtAsync(_db, ct);
        // The business-date test runs in memory after every arrived reservation is loaded, because
        // it goes through the dateAt delegate.
        var arrived = (await _db.Reservations.AsNoTracking()
                .Where(r => r.Status == Galvotec.Pos.Core.Floor.ReservationStatus.Arrived && r.ArrivedAt != null)
                .ToListAsync(ct))
            .Where(r => dateAt(r.ArrivedAt!.Value) == day)
            .ToList();
        return await Galvotec.Pos.Server.Reports.ClosingReconciliationDaoHelpers.QueryUntransferredPreOrdersAsync(_db, arrived, ct);
    }

    public async Task<CloseAllDaysResultDto> CloseAllDaysAsync(CloseAllDaysRequest request, bool automatic, OpContext ctx,
        CancellationToken ct, CancellationToken preZ)
    {
        // The licence check runs before anything is read or written.
        _license.RequireCapability(c => c.CanCloseDay, "Gün sonu");
        var today = await _clock.GetBusinessDateAsync(_db, preZ);

        // An automatic run uses yesterday as the upper bound, so it never closes the current day.
        var days = await BusinessDaysToCloseAsync(automatic ? today.AddDays(-1) : today, preZ);
        // A manual close always includes today, even with no sales, unless today already has a
        // closing row and has not changed since. In that case the request is refused.
        if (!automatic && !days.Contains(today))
        {
            // Уже закрытый сегодняшний день вручную повторно не закрывается.
            if (await _db.BusinessDays.AsNoTracking().AnyAsync(d => d.Date == today, preZ))
                throw new DomainException(Msg.CloseDayNothingToClose);
            days.Add(today);
        }
        // Sorting puts the dates in order, so the latest fiscal day is fiscalDays[^1] and days are
        // stored in date order.
        days.Sort();
        // In practice only an automatic run with nothing pending gets here, since a manual run
        // either adds today or throws.
        if (days.Count == 0)
            return new CloseAllDaysResultDto([], null, null, 0, null);

        // Предварительная проверка всех закрываемых дней: незакрытые счета, затем неразобранные пополнения.
        foreach (var day in days)
        {
            // The probe reports are built and discarded; a failing day aborts the run before any
            // Z-report is taken or any row is written.
            var (probe, _) = await BuildEndOfDayReportWithTrialsAsync(day, preZ);
            if (probe.OpenOrderCount > 0)
                throw new DomainException(Msg.CloseDayHasOpenOrders, probe.OpenOrderCount);
            var probeTopUps = probe.CounterTopUps;
            if (probeTopUps is { UnresolvedCount: > 0 })
                throw new DomainException(Msg.CloseDayHasUnresolvedCounterTopUps, probeTopUps.UnresolvedCount);
        }

        // Дни, по которым нужен Z-отчёт.
        var fiscalDays = new List<DateOnly>();
        // Only days for which HasClosingEventAsync returns true get a Z-report number later.
        foreach (var day in days)
            if (await HasClosingEventAsync(day, preZ))
                fiscalDays.Add(day);

        string? zDocNo = null;
        string? bankEodWarning = null; // передача в банк состоялась, но с предупреждением — напомнить
        // Under a trial licence the fiscal step is skipped entirely and zDocNo stays null.
        if (fiscalDays.Count > 0 && !_license.Current.IsTrial)
        {
            // Z-отчёт, снятый после последнего чека этих дней, повторно не снимается.
            var lastReceiptAt = await GetLastFiscalActivityAsync(fiscalDays, preZ) ?? DateTimeOffset.MinValue;
            // A Z-report counts as already taken only if it is later than the last fiscal activity
            // of these days. With no activity the MinValue fallback lets any Z-report on these
            // days count.
            var existingZ = await _db.FiscalReports.AsNoTracking()
                .Where(r => r.IsZReport && fiscalDays.Contains(r.BusinessDate) && r.TakenAt > lastReceiptAt)
                .OrderByDescending(r => r.TakenAt).FirstOrDefaultAsync(preZ);
            // Here zDocNo holds a message text rather than a bare document number, prefixed when
            // the fiscal device is a simulator.
            if (existingZ is not null)
                zDocNo = (_fiscal.IsSimulator ? Msg.SimulatorPrefix : "")
                    + Msg.CloseDayAlreadyRecordedAsZReport(existingZ.ZNo);
            else if (!_license.FiscalLinkClosed)
            {
                // One Z-report covers all fiscal days and is attributed to the latest of them.
                var lastFiscalDay = fiscalDays[^1];
                // A short reachability probe runs first, so an offline device fails the close
                // before reconciliation or the Z-report is attempted.
                if (!await _fiscal.IsReachableAsync(FiscalProbeBudget, preZ))
                    throw new DomainException(Msg.CloseDayFiscalUnreachable,
                        _fiscal.UnreachableHint is { } hint ? Msg.CloseDayFiscalUnreachableHintPrefix + hint : Msg.CloseDayFiscalUnreachableAdminHint);
                // Внеплановая сверка перед Z-отчётом; её ошибка закрытие не останавливает.
                if (_reconciliation is not null && _fiscal.SupportsSaleRegistry)
                {
                    try
                    {
                        // Cancellation still propagates, because the catch below excludes
                        // OperationCanceledException.
                        await _reconciliation.RunAsync(Galvotec.Pos.Contracts.Fiscal.FiscalReconciliationTrigger.EndOfDay, ctx.UserId, ctx.UserName, preZ, lastFiscalDay);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Внеплановая сверка перед Z-отчетом завершилась ошибкой");
                    }
                }
                // RunZAsync gets no token; WaitAsync(ct) only stops waiting for it. From here on
                // ct is used instead of preZ.
                var z = await _reports.RunZAsync(lastFiscalDay, ctx).WaitAsync(ct);
                // Busy and NotConfigured get their own messages; every other failure kind is
                // reported as unreachable.
                if (!z.Success)
                    throw new DomainException(z.Kind switch
                    {
                        FiscalOutcomeKind.Busy => Msg.CloseDayFiscalBusy,
                        FiscalOutcomeKind.NotConfigured => Msg.CloseDayFiscalNotConfigured,
                        _ => Msg.CloseDayFiscalUnreachable,
                    }, z.Error ?? Msg.TrialReceiptUnknownError);
                zDocNo = z.DocumentNo;
                // The assignment inside the condition keeps the bank warning for the result and,
                // when present, records it as a pending reminder for the last fiscal day.
                if ((bankEodWarning = BankEodReminder.BankWarningOf(z.Warnings)) is { } bankWarning)
                    await BankEodReminder.SetPendingAsync(_db, lastFiscalDay, bankWarning, ctx.Now, ctx.UserName, ct);
            }
        }

        // Stays null unless the cashier's own session is among those closed.
        CashSessionDto? current = null;
        var closedCount = 0;
        var closedDays = new List<(BusinessDay Day, EndOfDayReportDto Report)>();
        // Session closes and day rows are committed together, so a failure leaves no day
        // half-closed.
        await using (var tx = await _db.Database.BeginTransactionAsync(ct))
        {
            // The scope from BeginReclose(days) stays open across both saves and the commit.
            using (_db.BeginReclose(days))
            {
                // Сначала закрываются все открытые смены выбранных дней, затем сохраняются итоги дней.
                var openSessions = await _db.CashRegisterSessions.Include(s => s.Movements).Include(s => s.CountLines)
                    .Where(s => s.Status == CashSessionStatus.Open && days.Contains(s.BusinessDate)).ToListAsync(ct);
                foreach (var session in openSessions)
                {
                    var cash = await _cash.CashSalesAsync(session.Id, ct);
                    // Only a manual run matches request.SessionId. Any other session closes with a
                    // counted total equal to its expected balance, e.g. opening 100 + cash 250 +
                    // in 20 − out 50 = 320.
                    if (!automatic && session.Id == request.SessionId)
                    {
                        // Смена кассира закрывается с его пересчётом.
                        session.Close(cash, request.Counts?.Select(c => new CashCount(c.Denomination, c.Count)).ToList(),
                            request.CountedTotal, request.Note, ctx);
                        _cash.RecordLeftInDrawer(session, request.LeftInDrawer, ctx);
                        current = session.ToDto(null, true);
                    }
                    else
                    {
                        // Прочие смены закрываются по расчётному остатку.
                        session.Close(cash, null, MoneyMath.Round(session.OpeningCash + cash + session.MovementsIn - session.MovementsOut),
                            Msg.ConfirmedByReclose, ctx);
                        // Counts only sessions closed by expected balance, not the cashier's own.
                        closedCount++;
                    }
                }
                // Sessions are saved first so the day reports built next see them as closed.
                await _db.SaveChangesAsync(ct);

                foreach (var d in days)
                {
                    // Reports are rebuilt inside the transaction with ct, not reused from the
                    // probe pass.
                    var (report, trial) = await BuildEndOfDayReportWithTrialsAsync(d, ct);
                    var reportDto = WithTrial(report.ToDto(true), trial) with
                    {
                        UntransferredPreOrders = await UntransferredPreOrdersAsync(d, ct),
                        DismissedPreOrders = await DismissedPreOrdersAsync(d, ct),
                        FiscalCancellations = await GetFiscalCancellationsAsync(d, ct),
                        FiscalReconciliation = _reconciliation is not null ? await _reconciliation.LatestAsync(d, ct) : null,
                        PartialReturnSummary = await GetFiscalReturnSummaryAsync(d, ct),
                        PartialReturns = await GetFiscalReturnsAsync(d, ct),
                    };
                    // The full DTO, including the pre-order, cancellation and return sections, is
                    // what gets stored as the day's JSON.
                    var reportJson = JsonSerializer.Serialize(reportDto, PosJson.Options);
                    var fiscal = fiscalDays.Contains(d) ? zDocNo : null; // Z-отчёт получают только дни, по которым он снимался
                    // An existing row means a changed day is being reclosed. That path also writes
                    // a ReCloseDay security event.
                    BusinessDay? existing = await _db.BusinessDays.FirstOrDefaultAsync(x => x.Date == d, ct);
                    BusinessDay stamped;
                    if (existing is null) { stamped = BusinessDay.Close(report, reportJson, fiscal, ctx); _db.BusinessDays.Add(stamped); }
                    else
                    {
                        existing.Reclose(report, reportJson, fiscal, ctx);
                        _db.AddSecurityEvent(SecurityEventKinds.CashClose, SecurityEventTypes.ReCloseDay,
                            d.ToString("dd.MM.yyyy"), new { User = ctx.UserName, Fiscal = fiscal, Automatic = automatic });
                        stamped = existing;
                    }
                    closedDays.Add((stamped, reportDto));
                }
                await _db.SaveChangesAsync(ct);
                // The commit happens while the reclose scope is still open.
                await tx.CommitAsync(ct);
            }
        }

        // Everything below runs only after a successful commit.
        _clock.InvalidateClosedDays();
        // Branch sync is optional and is told about each stored day in date order.
        foreach (var (day, _) in closedDays) _branchSync?.DayClosed(day.Date);
        _backupTrigger?.Request(BackupKind.EndOfDay);
        // Count is the number of days closed; the Days placeholder is filled with closedCount, the
        // number of sessions closed by expected balance.
        _logger.LogInformation("Конец дня: закрыт(ы) {Count} предстоящих день(ей), {Trigger}. Кассир: {User}. Fiscal Z: {Fiscal}. Дней с продажами: {Days}.",
            days.Count, automatic ? "авто 23:55" : "вручную", ctx.UserName, zDocNo ?? "—", closedCount);

        if (!automatic) // При ручном закрытии итоги печатаются
            foreach (var (day, invoice) in closedDays)
            {
                // Print failures are only logged, because the days are already committed.
                try { await _printer.PrintEndOfDayAsync(invoice, day.FiscalZReportNo, ctx.UserName, ctx.Now, ct); }
                catch (Exception ex) { _logger.LogWarning(ex, "Конец дня: трансакции не распечатаны — только повторного закрытия дня"); }
            }

        // Returns the stored days, the Z-report number or message, the cashier's closed session,
        // the auto-closed session count and any bank warning.
        return new CloseAllDaysResultDto(closedDays.Select(x => x.Day.ToDto()).ToList(),
            zDocNo, current, closedCount, bankEodWarning);
    }
}
