using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Printing;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Galvotec.Pos.Server.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Note stored on a <c>DailyClosing</c> that day-end closed automatically,
    /// without a cash count.
    /// </summary>
    public const string AutoClosedNote = "Otomatik kapandı, sayım yapılmadı";

    /// <summary>Setting key of the last automatic day-end close.</summary>
    private const string LastAutoCloseKey = "day.auto-close.last";

    /// <summary>Longest period, in days, a report request may span.</summary>
    public const int MaxRangeDays = 93;

    /// <summary>
    /// Required collaborators, assigned once in the constructor; the optional ones below stay null
    /// when the container does not supply them.
    /// </summary>
    private readonly PosDbContext _db;
    private readonly BusinessClock _clock;
    private readonly SettingsCache _settings;
    private readonly CashService _cash;
    private readonly OpContextFactory _contexts;
    private readonly IFiscalGateway _fiscal;
    private readonly FiscalReportRunner _reports;
    private readonly IPrintGateway _printer;
    private readonly ServerLicense _license;
    private readonly ILogger<ReportService> _logger;
    /// <summary>Branch sync trigger. Optional.</summary>
    private readonly BranchSyncSignal? _branchSync;
    /// <summary>Backup trigger. Optional.</summary>
    private readonly BackupTrigger? _backupTrigger;
    /// <summary>Fiscal reconciliation; <see langword="null"/> where it is absent.</summary>
    private readonly FiscalReconciliationService? _reconciliation;

    /// <summary>
    /// Guards the automatic day-end close with a runtime app setting (read at the call,
    /// not bound at startup, so flipping it needs no restart). <see langword="null"/>
    /// means <c>true</c>.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _config;

    /// <summary>
    /// Whether day-end closes itself automatically. On by default; disabled only from
    /// configuration (<c>server.dayAutoClose.enabled = false</c>).
    /// </summary>
    internal bool AutoCloseEnabled => IsAutoCloseEnabled(_config);

    /// <summary>
    /// Resolves the automatic-close switch from <paramref name="config"/> as read at the
    /// call: a missing service means <c>true</c>.
    /// </summary>
    internal static bool IsAutoCloseEnabled(Microsoft.Extensions.Configuration.IConfiguration? config)
        => config is null || config.GetValue("server.dayAutoClose.enabled", true);

    /// <summary>
    /// Persistent single-flight runner for day-end auto-close: one run per process,
    /// shared by every trigger path. Optional so tests that construct the service
    /// directly (without DI) keep the pre-single-flight behavior.
    /// </summary>
    private readonly DayAutoCloseRunner? _autoClose;

    /// <summary>
    /// Every argument after logger defaults to null, so a direct construction without DI gets no
    /// branch sync, backup, reconciliation, config or single-flight runner, and auto-close counts
    /// as enabled.
    /// </summary>
    public ReportService(PosDbContext db, BusinessClock clock, SettingsCache settings,
        CashService cash, OpContextFactory contexts, IFiscalGateway fiscal,
        FiscalReportRunner reports, IPrintGateway printer, ServerLicense license,
        ILogger<ReportService> logger, BranchSyncSignal? branchSync = null,
        BackupTrigger? backupTrigger = null, FiscalReconciliationService? reconciliation = null,
        Microsoft.Extensions.Configuration.IConfiguration? config = null,
        DayAutoCloseRunner? autoClose = null)
    {
        _autoClose = autoClose;
        _config = config;
        _reconciliation = reconciliation;
        _db = db;
        _clock = clock;
        _settings = settings;
        _cash = cash;
        _contexts = contexts;
        _fiscal = fiscal;
        _reports = reports;
        _printer = printer;
        _license = license;
        _logger = logger;
        _branchSync = branchSync;
        _backupTrigger = backupTrigger;
    }

    /// <summary>Business days that took sales, as seen by the current license.</summary>
    internal IQueryable<DateOnly> SoldDays(DateOnly day)
        => BusinessDayQueries.SoldDays(_db, _license.Current.IsTrial, day);

    /// <summary>
    /// Passes the current business date so the accounting query can tell the requested day apart
    /// from today.
    /// </summary>
    public async Task<IReadOnlyList<DismissedPreOrderDto>> DismissedPreOrdersAsync(DateOnly day, CancellationToken ct) =>
        await Galvotec.Pos.Server.Reports.ClosingReconciliationDaoHelpers.QueryDismissedPreOrdersAsync(_db, day, await _clock.BusinessDateAtAsync(_db, ct), ct);

    /// <summary>
    /// Returns the report without the trial split that BuildWithTrialAsync computes alongside it.
    /// </summary>
    public async Task<EndOfDayReport> BuildAsync(DateOnly day, CancellationToken ct)
        => (await BuildEndOfDayReportWithTrialsAsync(day, ct)).Report;

    internal static ReportReturn ToReportReturn(FiscalReturn fiscalReturn, Order order)
    {
        // Each fiscal return line is matched to its order line by id; when no line matches,
        // product id is Guid.Empty, the fiscal line's name is used and the tax rate is 0.
        var lines = fiscalReturn.Lines().Select(l =>
        {
            var line = order.Lines.FirstOrDefault(x => x.Id == l.LineId);
            return new ReportReturnLine(
                line?.ProductId ?? Guid.Empty,
                line?.ProductName ?? l.Name,
                line?.TaxRatePercent ?? 0m,
                l.Quantity,
                l.Amount);
        }).ToList();
        // Only the first non-voided meal-card payment decides the card type; null when the order
        // has none.
        var mealCardType = order.Payments
            .Where(p => p.Type == PaymentType.MealCard && !p.IsVoided)
            .Select(p => p.MealCardType)
            .FirstOrDefault();
        return new ReportReturn(fiscalReturn.OrderId, fiscalReturn.BusinessDate, order.Type,
            order.WaiterUserId, order.WaiterName, fiscalReturn.CashAmount, fiscalReturn.CardAmount,
            fiscalReturn.MealCardAmount, mealCardType, lines);
    }

    private static EndOfDayReportDto WithTrial(EndOfDayReportDto dto, TrialSplit trial)
        => dto with
        {
            IsTrialPeriod = trial.IsTrialPeriod,
            ExcludedTrialSaleCount = trial.ExcludedCount,
            ExcludedTrialSaleTotal = trial.ExcludedTotal,
        };

    public async Task<BusinessDayDto> CloseDayAsync(CloseDayRequest request, CancellationToken ct)
    {
        // Waits without a timeout, unlike CloseAllDaysAsync, so a manual close queues behind any
        // close in progress instead of failing fast.
        await _serialGate.WaitAsync(ct);
        try
        {
            return await CloseDayCoreAsync(request, ct);
        }
        finally { _serialGate.Release(); }
    }

    /// <summary>
    /// Day-end close as one of its tolerated failure modes is reported: the day
    /// that could not be closed, and why—an optional hint appended.
    /// </summary>
    /// <summary>Closes the open days up to today (the close-all path, without a cash count) and
    /// returns the closing of the requested day, or of the latest day closed.</summary>
    private async Task<BusinessDayDto> CloseDayCoreAsync(CloseDayRequest request, CancellationToken ct)
    {
        var ctx = await _contexts.CreateAsync("close-day", false, ct);
        ctx.Require(Permission.CloseShift);
        var result = await CloseAllDaysAsync(new CloseAllDaysRequest(), automatic: false, ctx, ct, ct);
        return result.Days.FirstOrDefault(d => d.Date == request.BusinessDate) ?? result.Days[^1];
    }

    /// <summary>An automatic close that closed nothing, with the reason when one is known.</summary>
    private AutoCloseResultDto Blocked(string? code = null, string? message = null)
        => new(Array.Empty<DateOnly>(), 0, code, message, _clock.Now);

    /// <summary>Keeps the result of an automatic close that closed days, for the day-close status.</summary>
    private async Task NotifyAutoCloseAsync(AutoCloseResultDto result, string userName, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(result, PosJson.Options);
        var row = await _db.IntegrationSettings.FirstOrDefaultAsync(s => s.Key == LastAutoCloseKey, ct);
        if (row is null)
            _db.IntegrationSettings.Add(new IntegrationSetting(LastAutoCloseKey, json, result.At, userName));
        else
            row.Set(json, result.At, userName);
        await _db.SaveChangesAsync(ct);
    }

    public static string UnreachableMessage(DateOnly pending, string? hint = null)
        =>
        $"{pending:dd.MM.yyyy} günü için gün sonu yapılamadı: fiscal matbaa cihazına ulaşılamıyor. Cihaz bağlantısı kurulduktan sonra gün sonu alın." + (hint is null ? "" : " " + hint);

    /// <summary>
    /// Gate for opening the day: a cashier must not open trading while a day that
    /// took sales is still unclosed. Closes the earlier day automatically when it
    /// can, and refuses when a day is still left unclosed.
    /// </summary>
    public async Task EnsurePreviousDayClosedAsync(OpContext ctx, CancellationToken ct)
    {
        // A disabled feature leaves the day to be closed by hand.
        if (!AutoCloseEnabled) return;
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        var pending = await GetEarliestUnclosedDayAsync(today, ct);
        if (pending is null) return;

        if (_autoClose is null)
            await TryAutoCloseAsync(ctx.UserId, ctx.UserName, ctx.DeviceId, ct);
        else
        {
            var joined = await _autoClose.StartAndJoinAsync(
                ctx.UserId, ctx.UserName, ctx.DeviceId, CloseJoinBudget, ct, ignoreSetting: false);
            // Only a retry-later outcome from the runner is turned into an error here; every other
            // outcome falls through to the re-check below, which decides whether opening is
            // refused.
            if (joined?.BlockedCode == DomainErrorCodes.AutoCloseRetryLater)
                throw new DomainException(DomainErrorCodes.AutoCloseRetryLater);
        }

        // Drop the cached closed-day set before re-reading: the close above may have just written
        // closings, and a stale cache would report the same day as still pending.
        _clock.InvalidateClosedDays();
        today = await _clock.GetBusinessDateAsync(_db, ct);
        pending = await GetEarliestUnclosedDayAsync(today, ct);
        if (pending is null) return;

        // Captured before the open-order lookup so the final refusal names the day that is still
        // unclosed, not whatever the lookup touched.
        var still = pending.Value;
        var open = await FindStaleOpenOrderAsync(today, ct);
        // An open order on an earlier day is the more useful refusal, so it wins over the generic
        // one and carries that order's date and table name.
        if (open is not null)
            throw DomainException.WithMessage(DomainErrorCodes.DayOpenBlockedByUnclosedDay,
                PreviousDayOpenOrderMessage(open.Value.BusinessDate, open.Value.Label),
                open.Value.BusinessDate.ToDateTime(TimeOnly.MinValue));
        throw new DomainException(DomainErrorCodes.DayOpenBlockedByUnclosedDay, still.ToDateTime(TimeOnly.MinValue));
    }

    public static string PreviousDayOpenOrderMessage(DateOnly day, string name)
        =>
        $"{day:dd.MM.yyyy} gününde açık adisyon var ({name}). Önce satışları kapatın, günü sonra kapatın.";

    public async Task<AutoCloseResultDto> TryAutoCloseAsync(
        Guid userId, string userName, Guid? deviceId, CancellationToken ct)
    {
        var now = _clock.Now;
        var today = await _clock.GetBusinessDateAsync(_db, ct);
        var pending = await GetEarliestUnclosedDayAsync(today, ct);
        if (pending is null) return new AutoCloseResultDto(Array.Empty<DateOnly>(), 0, null, null, now);

        // An open order on an earlier day blocks the whole batch before the lock is taken; the
        // close never starts in that case.
        if (await FindStaleOpenOrderAsync(today, ct) is not null)
        {
            var manualName = DomainErrorCodes.DayOpenBlockedByOpenOrderMessage;
            var manualMsg =
                $"{pending:dd.MM.yyyy} günü önceki saatte (03:00 devir) kapanmadı. Önce açık adisyonları kapatın, gün sonunu sonra alın.";
            return Blocked(manualName, manualMsg);
        }

        // Synthetic context for the automatic run: the caller's identity tagged as automatic, with
        // only the permissions the batch close needs, stamped with the same instant as the result.
        var ctx = new OpContext(
            userId,
            $"{userName} (Otomatik kapanış)",
            [Permission.TakePayment, Permission.ManageMenu],
            now,
            deviceId);

        await _serialGate.WaitAsync(ct);
        try
        {
            // The budget bounds only the whole close, not the caller's own shutdown
            // (the host's stopping token): a close that outlives the budget stands
            // down quietly.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Two tokens go down: ct for the caller's own shutdown and the budget token for the
            // time limit, so the filter below can tell a timeout from a shutdown.
            budget.CancelAfter(AutoCloseBudget);
            var batch = await CloseAllDaysAsync(
                new CloseAllDaysRequest(), automatic: true, ctx, ct, budget.Token);
            var closedDates = batch.Days.Select(d => d.Date).ToList();
            // The summary text lists closed dates joined by ", " and ends with ".", or with the
            // uncounted-session note when any session was not counted; it stays null when nothing
            // closed.
            var result = new AutoCloseResultDto(
                closedDates,
                batch.UncountedSessionCount,
                null,
                closedDates.Count == 0
                    ? null
                    : string.Join(", ", closedDates.Select(d => d.ToString("dd.MM.yyyy")))
                        + (batch.UncountedSessionCount > 0
                            ? ". Sayımı yapılmayan oturum var (gün sayılmadı)."
                            : "."),
                now);
            // Notification goes out only when at least one day actually closed, so an empty run
            // stays silent.
            if (closedDates.Count > 0)
                await NotifyAutoCloseAsync(result, userName, ct);
            return result;
        }
        catch (DomainException ex) when (ex.Code == DomainErrorCodes.IncompleteTransaction)
        {
            // Open sales left on the pending day are an expected pause, logged as a warning and
            // returned as blocked without a code.
            _logger.LogWarning("Otomatik gün kapanışı askıda, açık satış kaldı (gece 03:00); gün {Pending} kapatılmadı", pending);
            return Blocked();
        }
        catch (DomainException ex)
        {
            _logger.LogWarning("Otomatik gün kapanışı durdu: {Code} {Message}", ex.Code, ex.Message);
            return Blocked(ex.Code, ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Otomatik gün kapanışı {Seconds:0}s içinde bitmedi (gece 03:00); gün {Pending} kapatılmadı",
                AutoCloseBudget.TotalSeconds, pending);
            return Blocked();
        }
        finally { _serialGate.Release(); }
    }

    /// <summary>
    /// The manual day-end close. Goes through the single-flight runner when one is
    /// wired, joining a close already running; otherwise closes directly.
    /// </summary>
    public async Task<AutoCloseResultDto> TriggerAutoCloseAsync(
        Guid userId, string userName, Guid? deviceId, CancellationToken ct)
    {
        // Without a runner the close runs in this call; with one, concurrent triggers join a
        // single run and a null join result becomes an empty result stamped with the current time.
        if (_autoClose is null)
            return await TryAutoCloseAsync(userId, userName, deviceId, ct);
        return await _autoClose.StartAndJoinAsync(userId, userName, deviceId,
            CloseJoinBudget, ct, ignoreSetting: true)
            ?? new AutoCloseResultDto(Array.Empty<DateOnly>(), 0, null, null, _clock.Now);
    }

    /// <summary>Close every business day that took sales but has no closing yet.</summary>
    public async Task<CloseAllDaysResultDto> CloseAllDaysAsync(CloseAllDaysRequest request, CancellationToken ct)
    {
        // Permission is checked before taking the lock, so an unauthorized caller never waits on
        // it.
        var ctx = await _contexts.CreateAsync("close-all-days", false, ct);
        ctx.Require(Permission.TakePayment);
        // Waits at most CloseJoinBudget for the lock; if a close holds it longer, the caller gets
        // retry-later instead of blocking.
        if (!await _serialGate.WaitAsync(CloseJoinBudget, ct))
            throw new DomainException(DomainErrorCodes.AutoCloseRetryLater);
        try
        {
            // The manual path passes ct as both the caller and budget token, so it has no time
            // limit of its own.
            return await CloseAllDaysAsync(request, automatic: false, ctx, ct, ct);
        }
        finally { _serialGate.Release(); }
    }
}
