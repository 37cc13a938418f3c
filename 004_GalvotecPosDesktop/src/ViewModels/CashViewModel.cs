/*
 * Drives the cash register page: it loads the current cash session from the API, mirrors that
 * session's movements into an observable list, and exposes flags and formatted texts for the view
 * to bind to. Generated observable properties raise change notifications for the computed
 * properties that depend on them, so setting the session, the X report or the wizard step
 * refreshes the texts built from those fields. On navigation it loads the session first, then runs
 * the morning automatic check, refreshes top-up access when permitted, and finally resumes an
 * unfinished day-close wizard. Fields prefixed with dc hold the day-close wizard's state between
 * its steps.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Resources;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.Reports;
using Galvotec.Pos.Desktop.Views.Reports;
using Galvotec.Pos.Printing;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Kasa oturumu akışı: açılış → işlemler → sayım → kapanış.</summary>
public sealed partial class CashViewModel : PageViewModel
{
    private readonly IUpdateNotice _updates;
    private readonly IDeviceCredentialStore _devices;
    private readonly IExecFilterStore _execStore;
    /// <summary>
    /// Wrapped in Lazy, so the session flow is only created when Value is first read.
    /// </summary>
    private Lazy<ISessionFlow> _sessionFlow;

    // ── Seçili oturum ──
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOpenSession), nameof(HasNoSession), nameof(SessionInfo))]
    private CashSessionDto? _session;

    /// <summary>
    /// True only when a session exists and its status is Open; a loaded session in any other status
    /// makes both this and HasNoSession false.
    /// </summary>
    public bool HasOpenSession => Session is { Status: CashSessionStatus.Open };

    public bool HasNoSession => Session is null;
    [ObservableProperty] private bool _isCounting;
    [ObservableProperty] private decimal _countedTotal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCloseResult))]
    private CashSessionDto? _closeResult;

    public bool HasCloseResult => CloseResult is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasXReport), nameof(XReportTopUpText))]
    private EndOfDayReportDto? _xReport;

    public bool HasXReport => XReport is not null;

    /// <summary>
    /// Null when there is no X report or the report has no counter top-ups; otherwise net cash and
    /// net card are formatted with Money.Format into the localized template. The attribute on the X
    /// report field re-raises this text whenever the report changes.
    /// </summary>
    public string? XReportTopUpText => XReport?.CounterTopUps is { } t
        ? string.Format(Strings.Cash_XTopUp, Money.Format(t.NetCash), Money.Format(t.NetCard))
        : null;

    /// <summary>Süregelen gün sonu akışının adımı.</summary>
    [ObservableProperty] private EndOfDayStep _endOfDayStep;

    [ObservableProperty] private string? _fiscalZNo;
    [ObservableProperty] private BusinessDayDto? _closedDay;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CloseTargetText))]
    private DateOnly? _closeTargetDate;

    /// <summary>Son kapanışta bırakılan nakit; null = henüz hiç kapanış yok (açılış bekliyor).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCarryOver), nameof(CarryInfo), nameof(ShowManualOpen))]
    private decimal? _carryOverCash;

    [ObservableProperty] private string? _eveningReminder;

    // ── Gün sonu kapanış sihirbazı ──
    private Services.DayCloseDraft? _draft;
    /// <summary>
    /// Day-close wizard working state kept between steps; these plain fields raise no change
    /// notifications, so the view reads them only through the observable dc properties.
    /// </summary>
    private EndOfDayReportDto? _dcReport;
    private FiscalStatusDto? _dcFiscal;
    private bool _dcCashClosedHere;
    private string? _dcClosedNote;
    private DayCloseStatusDto? _dcStatus;
    private DateOnly? _dcNextPending;
    /// <summary>
    /// Starts as an empty list rather than null, so code can enumerate the closed days before any
    /// have been loaded.
    /// </summary>
    private IReadOnlyList<BusinessDayDto> _dcClosedDays = Array.Empty<BusinessDayDto>();
    private int _dcUncounted;
    private bool _dcAutoMode;

    /// <summary>Sabah sessiz denetiminin özeti (otomatik kasa kesimi / açılamadı); açılışta gösterilir.</summary>
    [ObservableProperty] private string? _autoCloseNotice;

    /// <summary>true: özet uyarı olarak gösterilir.</summary>
    [ObservableProperty] private bool _autoCloseNoticeIsWarning;

    /// <summary>Kasada bırakılan nakit.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DcLeftInDrawerText))]
    private decimal? _dcLeftInDrawer;

    /// <summary>
    /// A step change re-raises the five wizard properties derived from it, including the primary
    /// button text, whether it is enabled and whether going back is allowed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDayCloseOpen), nameof(DcPrimaryText), nameof(DcPrimaryEnabled), nameof(DcCanGoBack), nameof(DcTitle))]
    private DayCloseStep _dayCloseStep;

    /// <summary>Sihirbaz üst bandı — dünün durumu (onaylı / geride N gün kaldı).</summary>
    [ObservableProperty] private string? _dcPreviousDayText;

    /// <summary>Sihirbaz üst bandı — kontrol maddeleri özeti.</summary>
    [ObservableProperty] private string? _dcCheckText;

    /// <summary>Sihirbaz üst bandı — fiskal durum özeti.</summary>
    [ObservableProperty] private string? _dcFiscalOkText;

    /// <summary>Sihirbazın hata metni.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DcPrimaryText))]
    private string? _dcError;

    /// <summary>Sayım alanlarının hata metni.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DcCountInfo))]
    private string? _dcCountError;

    /// <summary>
    /// Switching between denomination counting and a single total changes how the counted amount is
    /// taken, so the counted value, the difference and its text are all re-raised.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(DcCounted), nameof(DcDifference), nameof(DcDifferenceText), nameof(DcHasDifference))]
    private bool _dcUseDenominations;

    [ObservableProperty] private string? _dcNote;
    [ObservableProperty] private string? _dcDateText;

    /// <summary>Gün kapanınca kasa sonucu.</summary>
    [ObservableProperty] private CashSessionDto? _dcCashResult;
    [ObservableProperty] private string? _dcPrintText;
    [ObservableProperty] private string? _dcOwnerText;
    [ObservableProperty] private bool _dcOwnerCanResend;
    [ObservableProperty] private string? _dcNextHint;
    [ObservableProperty] private string? _dcBankEodWarning;
    [ObservableProperty] private string? _dcBankEodDone;

    /// <summary>Varsayılan kapalı — elle açılır.</summary>
    [ObservableProperty] private bool _showAdvanced;

    [ObservableProperty] private bool _isHandoverOpen;
    [ObservableProperty] private string? _hoNote;
    [ObservableProperty] private string? _hoError;
    [ObservableProperty] private bool _isReportsMenuOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPavo))]
    private bool _isPavo;

    /// <summary>
    /// ShowPavo is notified from both this run and the Pavo flag above, so the panel's visibility
    /// updates when either one changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPavo), nameof(PavoSummaryText), nameof(PavoHasUnresolved))]
    private FiscalReconciliationRunDto? _pavoRun;

    [ObservableProperty] private bool _isOpenWithdrawalsVisible;
    [ObservableProperty] private string? _openWithdrawalWarning;
    [ObservableProperty] private bool _isOwnerDrawOpen;
    [ObservableProperty] private decimal _ownerAmount;
    [ObservableProperty] private OwnerAccountDto? _ownerSelectedAccount;
    [ObservableProperty] private string? _ownerNote;
    [ObservableProperty] private bool _isWithdrawalReportOpen;
    [ObservableProperty] private bool _isOwnerReportOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReportMonthText))]
    private DateOnly _reportMonth;

    [ObservableProperty] private string? _reportPerson;
    /// <summary>
    /// Report filters start at open withdrawals.
    /// </summary>
    [ObservableProperty] private string? _reportState = "open";
    [ObservableProperty] private string? _reportCategory = "withdrawal";
    [ObservableProperty] private DateTime? _reportFromDate;
    [ObservableProperty] private DateTime? _reportToDate;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WithdrawalSummaryText))]
    private CashWithdrawalReportDto? _withdrawalReport;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OwnerSummaryText))]
    private OwnerDrawReportDto? _ownerReport;

    [ObservableProperty] private OwnerAccountDto? _reportAccount;
    [ObservableProperty] private CashRegisterDto? _reportRegister;

    public CounterTopUpAccessModel TopUpAccess { get; }
    public CounterTopUpPanelViewModel TopUps { get; }
    public bool CanTopUp => TopUpAccess.CanUse;

    public override string Title => Strings.Cash_Title;
    public KeypadModel OpeningKeypad { get; }
    public IReadOnlyList<DenominationCountViewModel> Counts { get; }
    public ObservableCollection<CashMovementDto> Movements { get; } = new();

    /// <summary>
    /// The date is turned into a DateTime at midnight so the format string can apply date
    /// specifiers, and it is formatted with the Turkish culture.
    /// </summary>
    public string? CloseTargetText => CloseTargetDate is { } d
        ? string.Format(Money.Turkish, Strings.Eod_PreviousDayTarget, d.ToDateTime(TimeOnly.MinValue))
        : null;

    /// <summary>
    /// Opening and closing are gated with CanAttempt, whereas reports below need Has.
    /// </summary>
    public bool CanOpen => Ctx.Session.CanAttempt(Permission.OpenShift);
    public bool CanClose => Ctx.Session.CanAttempt(Permission.CloseShift);
    public bool CanReports => Ctx.Session.Has(Permission.ViewReports);

    internal Func<DateTimeOffset>? Clock { get; set; }

    /// <summary>Son kapanışta kasada bırakılan nakit var.</summary>
    public bool HasCarryOver => CarryOverCash.HasValue;

    /// <summary>Bırakılan nakit bilgisi.</summary>
    public string? CarryInfo => !HasCarryOver
        ? null
        : string.Format(Money.Turkish,
            "Kasa ilk işlemde kendiliğinden açılır. Açılış nakdi: {0} (son kapanışta bırakılan).",
            Money.Format(CarryOverCash!.Value));

    /// <summary>Elle &quot;Bugünü Aç/Kasayı Aç&quot; yalnız kasada devretmiş nakit yokken veya gelişmiş seçenekler açıkken görünür.</summary>
    public bool ShowManualOpen => CanOpen && (!HasCarryOver || ShowAdvanced);

    /// <summary>Kapalı durum başlığı yalnız devir yokken gösterilir.</summary>
    public bool ShowClosedTitle => !HasCarryOver;
    /// <summary>
    /// OpenedAt is converted to local time before formatting; for example, an opening at 06:30 UTC
    /// shows as 09:30 on a machine at UTC+3.
    /// </summary>
    public string? SessionInfo => Session is null
        ? null
        : string.Format(Strings.Cash_SessionInfo, Session.RegisterName, Session.OpenedByName,
            Session.OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Money.Turkish),
            Money.Format(Session.OpeningCash));

    /// <summary>
    /// The steps run one after another, so the session and carry-over are already loaded when the
    /// morning check and the day-close resume run.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        await LoadAsync();
        await RunMorningAutoCloseAsync();
        // The top-up refresh runs only when the top-up model reports that it can be used, and it
        // is tied to the page token.
        if (CanTopUp)
            await TopUpAccess.RefreshQuietlyAsync(PageToken);
        await ResumeDayCloseIfPendingAsync();
    }

    [RelayCommand] private Task OpenTopUpsAsync() => TopUps.OpenCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task LoadAsync() => RunAsync(async ct =>
    {
        ApplySession(await Ctx.Api.GetCurrentCashSessionAsync(ct));
        // Carry-over and open withdrawals are refreshed after the session is applied, each awaited
        // in turn.
        await RefreshCarryOverAsync(ct);
        await RefreshOpenWithdrawalsAsync(ct);
    });

    /// <summary>
    /// Replaces the session and rebuilds the movement list in place, so bindings to the same
    /// ObservableCollection instance stay valid.
    /// </summary>
    private void ApplySession(CashSessionDto? s)
    {
        Session = s;
        Movements.Clear();
        // The empty-collection fallback covers both a null session and a session whose movement
        // list is null, leaving Movements empty.
        foreach (var m in s?.Movements ?? [])
            Movements.Add(m);
        // Runs last, after Session and Movements already hold the new values.
        OnSessionAppliedForHandover();
    }
}
