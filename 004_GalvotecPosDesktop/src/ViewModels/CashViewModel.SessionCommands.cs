/*
 * Runs the cash drawer page's commands: it refreshes the carry-over amount and evening reminder,
 * opens a session, records cash in and out movements, counts banknotes and closes the session,
 * loads the X report, and drives the end-of-day wizard from Review through Running to Summary.
 * Each server change goes through Ctx.Approvals.RunAsync with a permission, which passes a PIN to
 * the API call, and the returned session is applied only when the approval completes. Session,
 * Counts, XReport, CloseTargetDate and EndOfDayStep are shared by these commands, and the wizard
 * depends on XReport and CloseTargetDate being set before CloseDayAsync runs. Read-only properties
 * at the end derive the day-close panel's texts and amounts from that state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Contracts.Settings;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class CashViewModel : PageViewModel
{
    /// <summary>
    /// Reads the day-close status and sets the carry-over cash, evening reminder and auto-close
    /// notice from it, then pre-fills the opening keypad.
    /// </summary>
    private async Task RefreshCarryOverAsync(System.Threading.CancellationToken ct)
    {
        var status = await TryDayCloseStatusAsync(ct);
        // Carry-over is shown only while no session is open; an open session clears it to null.
        CarryOverCash = Session is not null ? null : status?.CarryOverCash;

        SettingsDto? settings = null;
        // Settings are fetched only when there has been a sale, because they only feed the
        // reminder below.
        if (status?.LastSaleAt is not null)
        {
            try
            {
                settings = await Ctx.Api.GetSettingsAsync(ct);
            }
            catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TimeoutException)
            {
                // Saat tamamlayıcı; bulunamazsa varsayılanla kurulur.
            }
        }

        // When settings could not be loaded, the reminder uses a null closing time and a business
        // day start hour of 5.
        EveningReminder = Desktop.Domain.DayCloseReminder.IsDue(
            Clock(), status?.LastSaleAt, settings?.ClosingTime, settings?.BusinessDayStartHour ?? 5)
            ? "Günü kapatmayı unutmayın."
            : null;

        // The notice is set once and never overwritten here; it needs at least one auto-closed day
        // and an auto-close that happened today in local time.
        if (AutoCloseNotice is null
            && status?.LastAutoClose is { ClosedDays.Count: > 0 } auto
            && auto.At.ToLocalTime().Date == DateTime.Today)
        {
            AutoCloseNotice = auto.Message;
            // An auto-close notice from this path is informational, not a warning.
            AutoCloseNoticeIsWarning = false;
        }

        // These properties are computed from the values set above, so the view is told to re-read
        // them.
        OnPropertyChanged(nameof(HasCarryOver));
        OnPropertyChanged(nameof(CarryInfo));
        OnPropertyChanged(nameof(ShowManualOpen));
        OnPropertyChanged(nameof(ShowClosedTitle));

        // The keypad is filled only when empty, so an amount the user already typed is not
        // replaced on refresh.
        if (CarryOverCash is { } carry && OpeningKeypad.Value is null)
        {
            OpeningKeypad.SetValue(carry);
        }
    }

    /// <summary>Devreden nakitle aç: aynı '''ac''' isteği, banknotla aynı yol.</summary>
    [RelayCommand]
    private Task OpenWithCarryAsync()
    {
        // Unlike the refresh, this always overwrites the keypad with the carry-over before
        // opening.
        if (CarryOverCash is { } carry)
        {
            OpeningKeypad.SetValue(carry);
        }

        return OpenSessionAsync();
    }

    /// <summary>
    /// Sums every denomination row's subtotal and rounds it with Money.Round; StartCount and the
    /// day-close panel read this total.
    /// </summary>
    private void RecalcCount()
        => CountedTotal = Money.Round(Counts.Sum(c => c.Subtotal));

    [RelayCommand]
    private async Task OpenSessionAsync()
    {
        if (!CanOpen)
        {
            return;
        }

        // An empty keypad opens the session with zero opening cash.
        var opening = OpeningKeypad.Value ?? 0;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OpenShift, Strings.Cash_Open, pin =>
                Ctx.Api.OpenCashSessionAsync(new OpenCashSessionRequest { OpeningCash = opening }, pin, ct));
            // If the approval is abandoned, nothing changes and the typed opening amount stays in
            // the keypad.
            if (result.Completed)
            {
                ApplySession(result.Value!);
                // Clearing the last close result and the handover draft keeps the previous
                // session's data out of the new one.
                CloseResult = null;
                OpeningKeypad.Clear();
                _draft.ClearHandover();
            }
        });
    }

    [RelayCommand]
    private async Task AddMovementAsync(CashMovementType type)
    {
        if (Session is null)
        {
            return;
        }

        // The dialog title follows the movement direction; a null result means the user cancelled.
        var amount = await Ctx.Dialogs.AskAmountAsync(
            type == CashMovementType.In ? Strings.Cash_In : Strings.Cash_Out);
        if (amount is not { } value)
        {
            return;
        }

        // The offered reasons differ by direction: two choices for cash in, three for cash out.
        var reason = await Ctx.Dialogs.AskReasonAsync(Strings.Cash_MovementReason,
            type == CashMovementType.In
                ? [Strings.Cash_ReasonChangeFund, Strings.Cash_ReasonOtherIn]
                : [Strings.Cash_ReasonSupplier, Strings.Cash_ReasonExpense, Strings.Cash_ReasonBank]);
        if (reason is null)
        {
            return;
        }

        // The id is read into a local before the approval, so the request uses it even if
        // ApplySession later replaces Session.
        var id = Session.Id;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(Permission.OpenShift,
                type == CashMovementType.In ? Strings.Cash_In : Strings.Cash_Out, pin =>
                    Ctx.Api.AddCashMovementAsync(id, new CashMovementRequest { Type = type, Amount = value, Reason = reason }, pin, ct));
            if (result.Completed)
            {
                ApplySession(result.Value!);
            }
        });
    }

    [RelayCommand]
    private void StartCount()
    {
        // Every row is reset to zero and the total recomputed, so a new count always starts at 0.
        foreach (var row in Counts)
        {
            row.Count = 0;
        }

        RecalcCount();
        IsCounting = true;
    }

    [RelayCommand]
    private void CancelCount() => IsCounting = false;

    [RelayCommand]
    private async Task SetCountAsync(DenominationCountViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        // The dialog is pre-filled with the current count, or left blank when the row is still
        // zero.
        var value = await Ctx.Dialogs.AskAmountAsync(
            string.Format(CultureInfo.CurrentCulture, Strings.Cash_CountOf, row.Label),
            row.Count == 0 ? null : (decimal)row.Count, false);
        if (value is not null)
        {
            // The casting truncates and the value is capped: 12.7 becomes 12, and 250000 becomes
            // 100000.
            row.Count = (int)Math.Min(value.Value, 100_000m);
        }
    }

    [RelayCommand]
    private async Task CloseSessionAsync()
    {
        // Closing needs both an open session and CanClose.
        if (Session is null || !CanClose)
        {
            return;
        }

        // The confirmation shows the counted total, so the user approves the exact amount that
        // will be sent.
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Cash_CloseTitle,
                string.Format(CultureInfo.CurrentCulture, Strings.Cash_CloseConfirm, Money.Format(CountedTotal))))
        {
            return;
        }

        var id = Session.Id;
        // Only denominations with a count above zero are sent.
        var counts = Counts.Where(c => c.Count > 0).Select(c => new CashCountDto { Denomination = c.Denomination, Count = c.Count }).ToList();
        // The total is captured before the approval so the request matches the amount that was
        // confirmed.
        var total = CountedTotal;
        await RunAsync(async ct =>
        {
            // Sayım gerçek para sayısı — kayıtla değil, kasanın önündeyken.
            var result = await Ctx.Approvals.RunAsync(Permission.OpenShift, Strings.Cash_CloseTitle, pin =>
                Ctx.Api.CloseCashSessionAsync(id, new CloseCashSessionRequest { CountedTotal = total, Counts = counts }, pin, ct));
            if (result.Completed)
            {
                ApplySession(result.Value!);
                // Counting mode ends only after the close succeeds; a cancelled approval leaves
                // the count on screen.
                IsCounting = false;
            }
        });
    }

    [RelayCommand]
    private Task LoadXReportAsync() => RunAsync(async ct =>
    {
        // Replaces XReport; the wizard, HasXReport and the Escape handling all read this value.
        XReport = await Ctx.Api.GetXReportAsync(ct);
    });

    [RelayCommand]
    private void CloseXReport() => XReport = null;

    /// <summary>'Her şeyi yaptım, gün sonu' sihirbazını başlatır.</summary>
    [RelayCommand]
    private async Task StartEndOfDayAsync()
    {
        if (!CanClose)
        {
            return;
        }

        // Clears results from any earlier run so the wizard does not show a stale Z number, closed
        // day or target.
        FiscalZNo = null;
        ClosedDay = null;
        CloseTargetDate = null;
        // The Pavo refresh runs first, then the X report, and both need the reports permission.
        if (CanReports)
        {
            await RefreshPavoAsync();
        }

        if (CanReports)
        {
            await LoadXReportAsync();
        }

        // Geriye dönük açık gün: bugünü kapatmaya çalışmadan önce önce onu kapat.
        if (XReport?.PendingPreviousDay is { } pending)
        {
            await RedirectToPreviousDayAsync(pending);
        }

        // Çözülmemiş sadakat yüklemeleri varsa gün kapanmadan önce onlar gösterilir.
        var loadedTopUps = CanTopUp && await TopUps.LoadQuietlyAsync();
        // With unresolved top-ups the wizard stays where it was and does not reach Review.
        if (loadedTopUps && TopUps.HasUnresolved)
        {
            await ShowUnresolvedTopUpsAsync();
            return;
        }

        EndOfDayStep = EndOfDayStep.Review;
    }

    /// <summary>Geriye dönük gün: kapanış hedefi o güne çekilir ve raporu yüklenir.</summary>
    private async Task RedirectToPreviousDayAsync(DateOnly pending)
    {
        // The target date makes CloseDayAsync send this day and compare it with the open session's
        // business date.
        CloseTargetDate = pending;
        await Ctx.Dialogs.ShowMessageAsync(Strings.Eod_Title,
            string.Format(Money.Turkish, Strings.Eod_PreviousDayOpen, pending.ToDateTime(TimeOnly.MinValue)));
        if (CanReports)
        {
            // XReport is replaced by the pending day's end-of-day report, so Review shows that
            // day.
            await RunAsync(async ct => XReport = await Ctx.Api.GetEndOfDayReportAsync(pending, ct));
        }
    }

    /// <summary>Kapanmamış sadakat harcamaları varken gün kapanmaz: önce hesap karta
    /// aktarılır ya da iptal edilir, sonra kapanış yeniden istenir.</summary>
    private async Task ShowUnresolvedTopUpsAsync()
    {
        await Ctx.Dialogs.ShowMessageAsync(Strings.Eod_Title, Strings.Loy_TopUpUnresolved);
        // Opens the top-ups panel so each one can be resolved before closing is tried again.
        await TopUps.OpenCommand.ExecuteAsync(null);
    }

    /// <summary>Sihirbazın son adımı: gün kapanışı, sonra otomatik Z sayımı.</summary>
    [RelayCommand]
    private async Task CloseDayAsync()
    {
        // Closing can start only from the Review step, which also stops a second run while
        // Running.
        if (EndOfDayStep != EndOfDayStep.Review)
        {
            return;
        }

        // Any open order blocks the close, and the message shows how many there are.
        if (XReport?.OpenOrderCount is > 0)
        {
            await Ctx.Dialogs.ShowMessageAsync(Strings.Eod_Title, string.Format(Strings.Eod_OpenOrders, XReport.OpenOrderCount));
            return;
        }

        // Blocks when the session is open and either no target is set or the target is the
        // session's own day. Example: session on day D with target D−1 is not blocked, so an
        // earlier day can close while today's session stays open.
        if (Session?.Status == CashSessionStatus.Open && CloseTargetDate is null
            || (Session?.Status == CashSessionStatus.Open
                && CloseTargetDate is { } closeTarget && Session.BusinessDate == closeTarget))
        {
            await Ctx.Dialogs.ShowMessageAsync(Strings.Eod_Title, Strings.Eod_CloseCashFirst);
            return;
        }

        // Servis edilip hâlâ adisyona aktarılmamış ön siparişler uyarır.
        if (XReport?.UntransferredPreOrders is { Count: > 0 } untransferred)
        {
            // Each entry reads "customer (table)", with "-" when there is no table.
            var names = string.Join(", ", untransferred.Select(p => string.Format(Money.Turkish, "{0} ({1})", p.CustomerName, p.TableName ?? "-")));
            if (!await Ctx.Dialogs.ConfirmAsync(Strings.Eod_Title, string.Format(Money.Turkish, "Adisyona aktarılmamış ön sipariş var: {0}. Servis edildiyse hesaba girmedi. Yine de gün sonu alınsın mı?", names)))
            {
                return;
            }
        }

        // Last confirmation before the Z report; declining leaves the wizard on Review.
        if (!await Ctx.Dialogs.ConfirmAsync(Strings.Eod_Title, Strings.Eod_ZConfirm, null, null, true))
        {
            return;
        }

        // Running is set before the call; every branch below moves the step on again.
        EndOfDayStep = EndOfDayStep.Running;
        // These locals are set inside the lambda and read after RunAsync returns.
        var topUpsUnresolved = false;
        string? previousDayOpen = null;
        var target = CloseTargetDate;
        var ok = await RunAsync(async ct =>
        {
            try
            {
                // The close needs the CloseShift permission and sends the target date, which is
                // null when no earlier day was chosen.
                var dayResult = await Ctx.Approvals.RunAsync(Permission.CloseShift, Strings.Eod_CloseDay,
                    pin => Ctx.Api.CloseDayAsync(new CloseDayRequest { BusinessDate = target }, pin, ct));
                if (!dayResult.Completed)
                {
                    // An abandoned approval ends the work with OperationCanceledException instead
                    // of setting ClosedDay.
                    throw new OperationCanceledException();
                }

                ClosedDay = dayResult.Value;
                // The fiscal Z number is null when the server returned no value.
                FiscalZNo = dayResult.Value?.FiscalZReportNo;
            }
            catch (ApiException ex) when (ex.Code == "loyalty_topup_unresolved")
            {
                // These two error codes become flags and get their own handling after RunAsync;
                // other errors reach RunAsync.
                topUpsUnresolved = true;
            }
            catch (ApiException ex) when (ex.Code == "previous_day_not_closed")
            {
                // The translated text is kept for when no pending day can be found.
                previousDayOpen = ErrorTranslator.Translate(ex);
            }
        }, Strings.Eod_ZRunning);

        if (previousDayOpen is not null)
        {
            // Goes back to Review and asks the report for the target which earlier day is still
            // open.
            EndOfDayStep = EndOfDayStep.Review;
            DateOnly? pendingDay = null;
            if (CanReports)
            {
                await RunAsync(async ct => pendingDay = (await Ctx.Api.GetEndOfDayReportAsync(target, ct)).PendingPreviousDay);
            }

            // A found day redirects the wizard to it; otherwise the server's translated message is
            // shown.
            if (pendingDay is { } pending)
            {
                await RedirectToPreviousDayAsync(pending);
            }
            else
            {
                await Ctx.Dialogs.ShowMessageAsync(Strings.Eod_Title, previousDayOpen);
            }
        }
        else if (topUpsUnresolved)
        {
            // The top-ups are reloaded before the panel opens, so the list matches what the server
            // refused.
            EndOfDayStep = EndOfDayStep.Review;
            await TopUps.LoadQuietlyAsync();
            await ShowUnresolvedTopUpsAsync();
        }
        else
        {
            // Success moves to Summary and offers an installed update; failure returns to Review.
            EndOfDayStep = ok ? EndOfDayStep.Summary : EndOfDayStep.Review;
            if (ok)
            {
                await OfferUpdateAsync();
            }
        }
    }

    [RelayCommand]
    private void CancelEndOfDay() => EndOfDayStep = EndOfDayStep.None;

    /// <summary>Kasa kapatıldı, kurulu bir güncelleme varsa kullanıcı ister misin diye sorar.
    /// İstenirse kurulum başlatılıp kasa programı kapanır.</summary>
    internal async Task OfferUpdateAsync()
    {
        // Runs only when an update service exists and reports an update as available.
        if (_updates is not { IsAvailable: true } updates)
        {
            return;
        }

        // A blank version adds nothing to the message; version X becomes " (X)".
        var version = string.IsNullOrWhiteSpace(updates.Version) ? string.Empty : " (" + updates.Version + ")";
        var now = await Ctx.Dialogs.ConfirmAsync("Güncelleme hazır",
            "Kasa kapandı — yeni sürümü" + version + " şimdi kurmak ister misiniz? Kasa programı kapanır, kurulumdan sonra yeniden açabilirsiniz; adisyonlar sunucuda korunur.",
            "Şimdi kur", "Kapanışta kur");
        if (!now)
        {
            return;
        }

        // If the installer starts, the application shuts down with exit code 0; otherwise the user
        // is told it will be retried.
        if (updates.TriggerNow())
        {
            System.Windows.Application.Current?.Shutdown(0);
        }
        else
        {
            await Ctx.Dialogs.ShowMessageAsync("Güncelleme", "Güncelleme şu an başlatılamadı; program kapanınca yeniden denenecek.");
        }
    }

    [RelayCommand]
    private Task OpenReportsAsync()
    {
        return Ctx.Navigator.ToReportsAsync();
    }

    /// <summary>Kasa raporlarına giriş: kasa sekmesi yönetici raporlarında açılır.</summary>
    public bool CanCashReports => _execStore is not null && (Ctx.Session.Has(Permission.ViewReports)
        || Ctx.Session.Has(Permission.OpenShift)
        || Ctx.Session.Has(Permission.CloseShift)
        || Ctx.Session.Has(Permission.ViewReports));

    [RelayCommand]
    private Task OpenCashReportsAsync()
    {
        if (_execStore is null)
        {
            return Task.CompletedTask;
        }

        // The pending tab is set before navigating so the reports page opens on the cash tab.
        _execStore.PendingTab = ExecReportTab.Cash;
        return Ctx.Navigator.ToReportsAsync();
    }

    public override bool HandleShortcut(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Only unmodified keys are handled; any modifier passes the key on.
        if (modifiers != System.Windows.Input.ModifierKeys.None)
        {
            return false;
        }

        switch (key)
        {
            case System.Windows.Input.Key.Escape:
                // Geri: en içteki katman önce — rapor/işlem/sayım kapanır.
                if (IsOwnerDrawOpen)
                {
                    // Each branch closes one layer per press, in this order, down to the X report.
                    IsOwnerDrawOpen = false;
                }
                else if (IsOpenWithdrawalsVisible)
                {
                    IsOpenWithdrawalsVisible = false;
                }
                else if (IsWithdrawalReportOpen || IsOwnerReportOpen)
                {
                    CloseCashOpsReport();
                }
                else if (TopUps.IsOpen)
                {
                    TopUps.CloseCommand.Execute(null);
                }
                else if (IsDayCloseOpen)
                {
                    // The day-close panel is closed through DcCloseAsync rather than a flag, and
                    // its task is not awaited.
                    _ = DcCloseAsync();
                }
                else if (IsHandoverOpen)
                {
                    IsHandoverOpen = false;
                }
                else if (IsCounting)
                {
                    IsCounting = false;
                }
                else if (HasXReport)
                {
                    XReport = null;
                }
                else
                {
                    // With no layer open, Escape leaves for the floor page.
                    _ = Ctx.Navigator.ToFloorAsync();
                }

                // Escape is always reported as handled.
                return true;

            case System.Windows.Input.Key.F5:
                // F5 reloads the page without awaiting it.
                _ = LoadAsync();
                return true;

            default:
                return false;
        }
    }

    public KeypadModel DcKeypad { get; }
    /// <summary>
    /// The day-close panel counts as open at every step except None.
    /// </summary>
    public bool IsDayCloseOpen => DayCloseStep != DayCloseStep.None;
    public ObservableCollection<DayCloseIssue> DayCloseIssues { get; }
    public ObservableCollection<DayCloseStepItem> DcSteps { get; }
    public ObservableCollection<DayClosePlanItem> DcPlan { get; }
    public ObservableCollection<DayCloseAmountLine> DcNonCash { get; }
    public ObservableCollection<DayCloseAmountLine> DcPayments { get; }

    [RelayCommand]
    private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    /// <summary>
    /// The title changes to the closed wording only at the Summary step.
    /// </summary>
    public string DcTitle => DayCloseStep == DayCloseStep.Summary ? "Gün kapandı" : "Günü kapat";
    /// <summary>
    /// One blocking issue is enough to block the close.
    /// </summary>
    public bool DcBlocking => DayCloseIssues.Any(i => i.Blocking);
    public bool DcNoIssues => DayCloseIssues.Count == 0;

    /// <summary>Nakit sayım ekranı gerekli mi: açık kasa varsa ve kapanacak gün bu kasanın
    /// günüyse.</summary>
    public bool DcNeedsCount
    {
        get
        {
            // A single operation (_dcStatus set) asks for a count whenever a session is open,
            // whatever the target date.
            return Session is { Status: CashSessionStatus.Open } s
                && (DcSingleOperation || CloseTargetDate is not { } date || s.BusinessDate == date);
        }
    }

    /// <summary>
    /// The count is blind when a count is needed but the session has no expected cash.
    /// </summary>
    public bool DcBlind => DcNeedsCount && Session?.ExpectedCash is null;

    /// <summary>
    /// The counted amount comes from the denomination total or, without denominations, from the
    /// keypad.
    /// </summary>
    public decimal? DcCounted => DcUseDenominations ? CountedTotal : DcKeypad.Value;

    /// <summary>
    /// Counted minus expected, rounded: 980 counted against 1000 expected gives −20. The
    /// null-forgiving access relies on DcShowExpected being true only when Session and its expected
    /// cash exist.
    /// </summary>
    public decimal? DcDifference => DcShowExpected && DcCounted is { } counted
        ? Money.Round(counted - Session!.ExpectedCash!.Value)
        : null;

    /// <summary>
    /// Any loaded day-close status marks this as a single operation.
    /// </summary>
    private bool DcSingleOperation => _dcStatus is not null;

    /// <summary>Birden çok gün kapandıysa kaç günün ve hangi aralığın kapandığı; aksi halde
    /// özet tek gün gibi okunur.</summary>
    public string? DcDaysText
    {
        get
        {
            // With one closed day or none, no range text is shown.
            if (_dcClosedDays.Count <= 1)
            {
                return null;
            }

            // The range runs from the first to the last entry of _dcClosedDays.
            var text = string.Format(Money.Turkish, "{0} gün kapandı ({1:dd.MM} – {2:dd.MM}).",
                _dcClosedDays.Count, _dcClosedDays[0].Date.ToDateTime(TimeOnly.MinValue),
                _dcClosedDays[^1].Date.ToDateTime(TimeOnly.MinValue));
            // Any uncounted drawer adds a note that other drawers closed without a count.
            return _dcUncounted > 0 ? text + " Diğer kasalar sayılmadan kapandı." : text;
        }
    }

    /// <summary>Sayım gerekiyorsa yeni güne devreden tutar.</summary>
    public string? DcLeftInDrawerText => DcNeedsCount && (DcLeftInDrawer ?? DcCounted) is { } left
        ? string.Format(Money.Turkish, "Yeni güne devreden: {0}", Money.Format(left))
        : null;

    /// <summary>
    /// Shown only when cash closed on this drawer. The amount is the left-in-drawer value, else the
    /// counted cash, else 0.
    /// </summary>
    public string? DcCarrySummary => _dcCashClosedHere && DcCashResult is { } cash
        ? string.Format(Money.Turkish, "Yeni güne devreden nakit: {0}. Kasa ilk işlemde bu tutarla kendiliğinden açılır.", Money.Format(DcLeftInDrawer ?? cash.CountedCash ?? 0m))
        : null;

    /// <summary>Sayılan ile beklenen arasında fark var mı.</summary>
    public bool DcHasDifference => DcDifference is { } diff && diff != 0;

    /// <summary>
    /// −20 reads as "20 (eksik)" formatted by Money.Format, a positive value as "(fazla)", and zero
    /// as "Fark yok".
    /// </summary>
    public string? DcDifferenceText => DcDifference is { } diff
        ? diff == 0
            ? "Fark yok"
            : string.Format(Money.Turkish, diff < 0 ? "{0} (eksik)" : "{0} (fazla)", Money.Format(diff))
        : null;

    /// <summary>Beklenen gösteriliyorsa kasada ne olması gerektiğinin dökümü.</summary>
    public IReadOnlyList<CashBreakdownLine> DcExpectedLines =>
        DcShowExpected ? CashBreakdown.For(Session) : [];

    /// <summary>Sayım gerekmiyorsa kasanın sayım sonucu ya da sayımın neden gerekmediği.</summary>
    public string? DcCountInfo => DcCountError
        ?? (DcNeedsCount
            ? null
            : DcCashResult is { } cash
                ? string.Format(Money.Turkish, "Kasa sayıldı: {0} · fark {1}",
                    Money.Format(cash.CountedCash ?? 0m), Money.Format(cash.Difference ?? 0m))
                : "Bu kasada bu gün için açık kasa yok; sayım gerekmiyor.");

    /// <summary>Başlıktaki satış: gerçek gün özetiyle uyumlu.</summary>
    public decimal DcNetSales => _dcClosedDays.Count <= 1
        ? _dcReport?.NetSales ?? ClosedDay?.NetSales ?? 0m
        : _dcClosedDays.Sum(d => d.NetSales);

    /// <summary>
    /// Uses the same rule as the net sales: one day reads from the report or closed day, several
    /// days are summed.
    /// </summary>
    public int DcOrderCount => _dcClosedDays.Count <= 1
        ? _dcReport?.ClosedOrderCount ?? ClosedDay?.ClosedOrderCount ?? 0
        : _dcClosedDays.Sum(d => d.ClosedOrderCount);
}
