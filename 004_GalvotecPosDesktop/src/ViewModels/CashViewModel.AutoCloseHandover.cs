/*
 * Runs the automatic and manual parts of closing the day on the cash screen. It also handles the
 * shift handover, the reports menu flags and the fiscal reconciliation summary. Automatic close
 * asks the API to close pending days: when days close, the notice is shown and the page is
 * reloaded, and when the server returns a block code the notice becomes a warning and the manual
 * day-close flow may start. Handover closes the open session with the counted total under an
 * approval, keeps that count in the shared _draft so the next user's opening keypad is prefilled,
 * empties the session and signs the user out. The background helpers swallow API, network, timeout
 * and cancellation failures and fall back to a default value.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class CashViewModel : PageViewModel
{
    // --- Gün sonu planı ve otomatik kapanış ---

    internal (string, string) ZPlanTexts()
    {
        // The trial-period check comes first, so it wins over every vendor-specific text.
        if (_dcReport?.IsTrialPeriod ?? false)
            return ("Yazarkasa gün sonu alınır", "deneme sürümü: yazarkasa raporu alınmaz");

        // When _dcFiscal has no vendor, the IsPavo flag supplies the name the first arms match.
        // BankEodWithZ != false treats null as true, so a missing setting picks the combined "both
        // reports" text and only an explicit false picks the second arm.
        return (_dcFiscal?.Vendor ?? (IsPavo ? "Pavo" : null)) switch
        {
            "Pavo" when _dcFiscal?.BankEodWithZ != false =>
                ("Yazarkasa gün sonu ve banka gün sonu alınır", "yazarkasa gün sonu raporu + Pavo banka gün sonu, birlikte"),
            "Pavo" =>
                ("Yazarkasa gün sonu alınır", "yazarkasa gün sonu raporu · banka gün sonu bu işletmede Lokmo'dan alınmıyor: Pavo cihazından ayrıca alın (Yönetim → Bağlantılar → ÖKC'den açılabilir)"),
            "Hugin" =>
                ("Yazarkasa gün sonu ve banka gün sonu alınır", "yazarkasa gün sonu raporu · banka gün sonunu yazarkasanın banka uygulaması birlikte yapar (cihaz ayarı)"),
            "Token" =>
                ("Yazarkasa gün sonu alınır", "Token: Lokmo bu cihaza gün sonu komutu gönderemez. Gün sonu raporunu ve banka gün sonunu yazarkasadan alın; gün kapatma onsuz tamamlanmaz"),
            "Simulator" =>
                ("Yazarkasa gün sonu alınır", "yazarkasa gün sonu raporu (simülatör: mali değeri yok)"),
            _ => ("Yazarkasa gün sonu alınır", "yazarkasa gün sonu raporu"),
        };
    }

    /// <summary>
    /// Returns true only when the server reports at least one closed day. Any of the listed
    /// transport or API failures, or an empty ClosedDays list, returns false and leaves the page
    /// untouched.
    /// </summary>
    private async Task<bool> TryAutoCompleteAsync()
    {
        AutoCloseResultDto result;
        try { result = await Ctx.Api.TriggerAutoCloseAsync(PageToken); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        { return false; }

        if (result.ClosedDays.Count == 0) return false;
        // Auto mode and the step are cleared before LoadAsync, so the reload does not see a day
        // close still in progress.
        _dcAutoMode = false;
        DayCloseStep = DayCloseStep.None;
        AutoCloseNotice = result.Message;
        AutoCloseNoticeIsWarning = false;
        await LoadAsync();
        return true;
    }

    /// <summary>
    /// Unlike TryAutoCompleteAsync, this also swallows NotSupportedException. Every failure just
    /// ends the morning attempt silently.
    /// </summary>
    private async Task RunMorningAutoCloseAsync()
    {
        AutoCloseResultDto result;
        try { result = await Ctx.Api.TriggerAutoCloseAsync(PageToken); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException or NotSupportedException)
        { return; }

        if (result.ClosedDays.Count > 0)
        {
            AutoCloseNotice = result.Message;
            AutoCloseNoticeIsWarning = false;
            await LoadAsync();
            return;
        }

        // No day closed and no block code means there is nothing to report. An earlier warning is
        // cleared and the page reloaded so the stale warning disappears, while an informational
        // notice is left as is.
        if (result.BlockedCode is null)
        {
            if (AutoCloseNoticeIsWarning)
            {
                AutoCloseNotice = null;
                AutoCloseNoticeIsWarning = false;
                await LoadAsync();
            }
            return;
        }

        AutoCloseNotice = result.Message;
        AutoCloseNoticeIsWarning = true;
        // With the fiscal device unreachable, no close permission, or the day-close dialog already
        // open, only the warning is shown and no flow is started.
        if (result.BlockedCode == "fiscal_unreachable" || !CanClose || IsDayCloseOpen) return;
        await StartDayCloseAsync();
        // Auto mode is set after StartDayCloseAsync, and only for the open-orders and
        // unresolved-top-up blocks. Any other code starts a plain manual close.
        _dcAutoMode = result.BlockedCode is "open_orders_exist" or "loyalty_topup_unresolved";
    }

    /// <summary>
    /// On failure this returns the cached Session rather than null, so callers keep the last known
    /// state instead of treating the register as closed.
    /// </summary>
    private async Task<CashSessionDto?> QuietSessionAsync()
    {
        try { return await Ctx.Api.GetCurrentCashSessionAsync(PageToken); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        { return Session; }
    }

    /// <summary>
    /// A failure returns null, the same value a missing status would give.
    /// </summary>
    private async Task<DayCloseStatusDto?> QuietDayCloseStatusAsync()
    {
        try { return await TryDayCloseStatusAsync(PageToken); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        { return null; }
    }

    private async Task RefreshOwnerStatusAsync(DateOnly day)
    {
        // Both fields are reset first, so a disabled link, a disabled module or a failed call
        // leaves nothing stale on screen.
        DcOwnerText = null;
        DcOwnerCanResend = false;
        try
        {
            var status = await Ctx.Api.GetOwnerLinkStatusAsync(PageToken);
            if (!status.Enabled || !status.ModuleEnabled) return;
            // A rejection for this day takes precedence over the last-sent date. Example: if day D
            // is rejected, the result is "could not send" with resend enabled; if not, and the
            // last sent date is D or later, it is "sent"; otherwise it is "sending".
            var rejected = status.RejectedDays?.Any(r => r.Date == day) ?? false;
            DcOwnerCanResend = rejected;
            DcOwnerText = rejected
                ? "Patron uygulamasına gönderilemedi"
                : status.LastDayCloseSentDate >= day
                    ? "Patron uygulamasına gönderildi"
                    : "Patron uygulamasına gönderiliyor (internet varsa birkaç dakika içinde)";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException or NotSupportedException)
        {
            DcOwnerText = null;
        }
    }

    [RelayCommand]
    private async Task DcRetryBankEodAsync()
    {
        // The warning is cleared and the done text set only when RunAsync reports success.
        if (await RunAsync(async ct => await Ctx.Api.RetryBankEodAsync(ct), "Banka gün sonu alınıyor…"))
        {
            DcBankEodWarning = null;
            DcBankEodDone = "Banka gün sonu alındı.";
        }
    }

    [RelayCommand]
    private async Task DcReprintAsync()
    {
        // ClosedDay is captured once, so the lambda and the null check use the same value.
        var day = ClosedDay;
        if (day is null) return;
        if (await RunAsync(async ct => await Ctx.Api.PrintEndOfDayAsync(day.Date, ct)))
            DcPrintText = "Rapor yeniden yazıcıya gönderildi";
    }

    [RelayCommand]
    private async Task DcSendOwnerAsync()
    {
        var day = ClosedDay;
        if (day is null) return;
        // The resend covers all pending day closes, but the status is refreshed only for the day
        // shown.
        if (await RunAsync(async ct => await Ctx.Api.ResendOwnerDayClosesAsync(ct)))
            await RefreshOwnerStatusAsync(day.Date);
    }

    private async Task FinishDayCloseAsync()
    {
        // _dcNextPending is read before it is cleared. If it held a value, the next day's close
        // starts at once, and the reload and update offer are left to that run.
        var next = _dcNextPending;
        DayCloseStep = DayCloseStep.None;
        CloseTargetDate = null;
        _dcNextPending = null;
        if (next.HasValue)
        {
            await StartDayCloseAsync();
            return;
        }
        await LoadAsync();
        await OfferUpdateAsync();
    }

    private async Task ResumeDayCloseIfPendingAsync()
    {
        // A close resumes only when the draft asks for it and the user still has close permission.
        if (!_draft.ResumeOnReturn || !CanClose) return;
        await StartDayCloseAsync();
    }

    // --- Vardiya devri — gün sonu akışının özel hali ---

    /// <summary>Devir: sayılan tutarla kasa kapanır, devredenin oturumu kapatılır ve devralan
    /// kasayı aynı tutarla açar (açılış = az önce sayılan). Yalnız kasa kapanışı onayıyla.</summary>
    public KeypadModel HoKeypad { get; } = new();

    public bool CanHandover => CanClose && HasOpenSession;

    /// <summary>Devir görünümündeki sayılmış tutar.</summary>
    public decimal? HoCounted => HoKeypad.Value;

    /// <summary>
    /// The difference is counted minus expected, rounded. Example: counted 950, expected 1000 gives
    /// -50, which HoDifferenceText shows as a shortage.
    /// </summary>
    public decimal? HoDifference =>
        HoShowExpected && HoCounted is { } c ? Money.Round(c - Session!.ExpectedCash.Value) : null;

    /// <summary>
    /// Zero gives the "no difference" text; null, when the expected amount is hidden or nothing is
    /// typed, gives no text.
    /// </summary>
    public string? HoDifferenceText => HoDifference is { } d && d != 0
        ? string.Format(Money.Turkish, d < 0 ? "{0} (eksik)" : "{0} (fazla)", Money.Format(d, "TRY"))
        : HoDifference is 0 ? "Fark yok" : null;

    /// <summary>
    /// Shown only after a handover, when no session is open and the draft holds an opening amount.
    /// A missing handover time falls back to the current time.
    /// </summary>
    public string? HandoverInfo => Session is null && _draft.HandoverOpening is { } o
        ? string.Format(Money.Turkish,
            "Devir: {0} · {1} devretti ({2:HH:mm}). Tutarı kontrol edip Kasayı aç'a basın.",
            Money.Format(o, "TRY"), _draft.HandoverFrom ?? "-", (_draft.HandoverAt ?? DateTimeOffset.Now).ToLocalTime())
        : null;

    /// <summary>
    /// Must run for the handover view to update. Each keypad Text change clears the error and
    /// raises the three values derived from the count.
    /// </summary>
    private void InitHandover(Lazy<ISessionFlow> sessionFlow)
    {
        _sessionFlow = sessionFlow;
        HoKeypad.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(KeypadModel.Text)) return;
            HoError = null;
            OnPropertyChanged(nameof(HoCounted));
            OnPropertyChanged(nameof(HoDifference));
            OnPropertyChanged(nameof(HoDifferenceText));
        };
    }

    private void OnSessionAppliedForHandover()
    {
        // These properties all depend on Session or the draft, so they are raised again whenever a
        // session is applied.
        OnPropertyChanged(nameof(CanHandover));
        OnPropertyChanged(nameof(HoShowExpected));
        OnPropertyChanged(nameof(HandoverInfo));
        OnPropertyChanged(nameof(HasCarryOver));
        OnPropertyChanged(nameof(CarryInfo));
        OnPropertyChanged(nameof(ShowManualOpen));
        OnPropertyChanged(nameof(ShowClosedTitle));
        // Devirden sonra kasa açılırken açılış tutarı devredilen sayımla dolu gelir.
        if (Session is null && _draft.HandoverOpening is { } opening && OpeningKeypad.Value is null)
            OpeningKeypad.SetValue(opening);
    }

    [RelayCommand]
    private void StartHandover()
    {
        if (!CanHandover) return;
        HoKeypad.Clear();
        HoNote = null;
        HoError = null;
        IsHandoverOpen = true;
    }

    [RelayCommand]
    private void CancelHandover() => IsHandoverOpen = false;

    [RelayCommand]
    private async Task ConfirmHandoverAsync()
    {
        var session = Session;
        // Handover requires an open session and close permission, and otherwise does nothing.
        if (session is not { Status: CashSessionStatus.Open } || !CanClose) return;
        // Devir da bir kasa sayımı — "Çekmece —" üstünden geçilmiyor.
        if (HoCounted is not { } counted) { HoError = "Çekmecedeki nakdi yazın (çekmece boşsa 0)."; return; }

        // A blank or whitespace note is sent as null, and any other note is trimmed.
        var note = string.IsNullOrWhiteSpace(HoNote) ? null : HoNote.Trim();
        // The user's name is read now, because the sign-out at the end clears the current user.
        var from = Ctx.Session.User?.Name;
        CashSessionDto? closed = null;
        // closed stays null if the approval is declined or not completed, or if RunAsync fails.
        // The check below then stops the handover with the session untouched.
        await RunAsync(async ct =>
        {
            var approved = await Ctx.Approvals.RunAsync<CashSessionDto>(Permission.CloseShift, "Kasa devri (kasa kapanışı)",
                pin => Ctx.Api.CloseCashSessionAsync(session.Id, new CloseCashSessionRequest
                {
                    CountedTotal = counted,
                    Note = note,
                }, pin, ct), true);
            if (approved.Completed) closed = approved.Value;
        });
        if (closed is null) return;

        // Devralanın açılışı tam buradaki sayım.
        _draft.HandoverOpening = closed.CountedCash ?? counted;
        _draft.HandoverFrom = from;
        _draft.HandoverAt = DateTimeOffset.Now;
        IsHandoverOpen = false;
        CloseResult = closed;
        // Önce oturumu boşalt, sonra devredenin çıkışını başlat.
        ApplySession(null);
        string message = string.Format(Money.Turkish, "Kasa devredildi: {0}. Devralan kişi PIN'iyle girip Kasa ekranından kasayı açsın (açılış tutarı hazır).",
            Money.Format(_draft.HandoverOpening.Value, "TRY"));
        // When no session flow was wired through InitHandover, the user is sent straight to the
        // login screen with the same message.
        if (_sessionFlow is not null)
            await _sessionFlow.Value.SignOutAsync(message);
        else
            await Ctx.Navigator.ToLoginAsync(message);
    }

    // =========================================================================
    // Raporlar menüsü
    // =========================================================================

    public bool HasReportsMenu => CanCashReports || CanReports || CanOwnerCash || CanTopUp || HasOpenWithdrawalAccess;

    [RelayCommand]
    private void ToggleReportsMenu() => IsReportsMenuOpen = !IsReportsMenuOpen;

    // =========================================================================
    // Pavo mutabakatı (Kasa → Raporlar menüsü)
    // =========================================================================

    public bool ShowPavo => CanReports && (IsPavo || PavoRun is not null);

    /// <summary>
    /// There are three cases: no run yet, a run on an unsupported device (using the server message
    /// if one is given), or the full summary. Because + binds tighter than ?:, the document-failure
    /// suffix is added only to the full summary, and only when that count is above zero.
    /// </summary>
    public string? PavoSummaryText =>
        PavoRun is not { } r ? "Bu gün için karşılaştırma yapılmadı."
        : !r.Supported ? r.Message ?? "Bağlı yazarkasa Pavo değil: karşılaştırma yalnız Pavo (e-belge ÖKC) için."
        : string.Format(Money.Turkish, "Son karşılaştırma {0} · {1} satış sorgulandı · {2} uyumlu · {3} uyumsuz ({4} çözülmedi) · {5}",
            (r.CompletedAt ?? r.StartedAt).ToLocalTime().ToString("dd.MM HH:mm", Money.Turkish),
            r.CheckedCount, r.OkCount, r.IssueCount, r.UnresolvedCount,
            r.Trigger == FiscalReconciliationTrigger.BeforeZ ? "Z öncesi" : "elle")
          + (PavoTexts.UnresolvedDocumentFailures(r) is > 0 and var fk
            ? string.Format(Money.Turkish, " · e-belgesi oluşmayan: {0}", fk) : string.Empty);

    /// <summary>
    /// True only when a run exists and its unresolved count is positive.
    /// </summary>
    public bool PavoHasUnresolved => PavoRun is { UnresolvedCount: > 0 } run;

    internal async Task RefreshPavoAsync()
    {
        // The previous run is cleared first, so the summary falls back to "not compared" until a
        // new result is loaded. A failed status call sets IsPavo to false.
        PavoRun = null;
        try { IsPavo = (await Ctx.Api.GetFiscalStatusAsync(PageToken)).Vendor == "Pavo"; }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException or TaskCanceledException)
        { IsPavo = false; }
    }

    /// <summary>Karşılaştırma penceresi. Pencere kapanınca son sonuç yeniden okunur.</summary>
    [RelayCommand]
    private async Task OpenFiscalReconciliationAsync()
    {
        // The latest result is read after the dialog closes, so changes made in the dialog show
        // up. A user without report permission skips the reload.
        await Ctx.Dialogs.ShowFiscalReconciliationAsync();
        if (!CanReports) return;
        var day = CloseTargetDate;
        // CloseTargetDate may be null here and is passed on unchanged.
        await RunAsync(async ct => PavoRun = await Ctx.Api.GetLatestFiscalReconciliationAsync(day, ct));
    }

    public ObservableCollection<OpenCashWithdrawalDto> OpenWithdrawals { get; } = [];
    public ObservableCollection<OwnerAccountDto> OwnerAccounts { get; } = [];
    public ObservableCollection<CashWithdrawalReportRowDto> WithdrawalRows { get; } = [];
    public ObservableCollection<OwnerDrawRowDto> OwnerRows { get; } = [];
    public IReadOnlyList<string> WithdrawalStates { get; } = ["Açık", "Geri alındı", "Karşılandı"];
    public IReadOnlyList<string> WithdrawalReportCategories { get; } = CashOpsTexts.Categories;
    public ObservableCollection<CashRegisterDto> ReportRegisters { get; } = [];

    public bool CanOwnerCash => Ctx.Session.Has(Permission.OwnerCash);
    /// <summary>
    /// Withdrawing uses the same permission as opening the register.
    /// </summary>
    public bool CanWithdraw => CanOpen;
    public bool HasOpenWithdrawals => OpenWithdrawals.Count > 0;
    public bool HasOpenWithdrawalAccess => CanOpen || CanClose || CanReports;
    public string CloseSummaryText => CashOpsTexts.CloseSummary(CloseResult?.CloseSummary);
    public string DcCashOpsText => CashOpsTexts.CloseSummary(DcCashResult?.CloseSummary);
    /// <summary>
    /// The month is turned into its first day and formatted with the Turkish culture, giving the
    /// full month name and year.
    /// </summary>
    public string ReportMonthText => new DateOnly(ReportMonth.Year, ReportMonth.Month, 1)
        .ToDateTime(TimeOnly.MinValue).ToString("MMMM yyyy", Money.Turkish);
}
