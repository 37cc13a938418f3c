/*
 * Holds the bindable state of the cash page view model: counting and close results, the X report,
 * the end-of-day and day-close step flows with their status and error texts, handover, the reports
 * menu, a fiscal reconciliation run and owner-draw inputs. Each property is a partial property
 * marked [ObservableProperty], so the CommunityToolkit.Mvvm source generator supplies its storage
 * and raises change notifications when a different value is assigned, letting bound views refresh.
 * No logic lives here; the rest of the class reads and writes this shared state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class CashViewModel : PageViewModel
{
    [ObservableProperty]
    public partial bool IsCounting { get; set; }

    /// <summary>Kullanıcının girdiği gerçek sayım toplamı.</summary>
    [ObservableProperty]
    public partial decimal CountedTotal { get; set; }

    /// <summary>
    /// Nullable, so it stays null until a close result is assigned; bindings can test it for null
    /// to tell whether a close has produced a session.
    /// </summary>
    [ObservableProperty]
    public partial CashSessionDto? CloseResult { get; set; }

    /// <summary>X raporu gövdesi.</summary>
    [ObservableProperty]
    public partial EndOfDayReportDto? XReport { get; set; }

    /// <summary>Gün sonu akışının hangi adımda olduğu.</summary>
    [ObservableProperty]
    public partial EndOfDayStep EndOfDayStep { get; set; } = EndOfDayStep.Countdown;

    /// <summary>Mali Z no (null = henüz alınmadı).</summary>
    [ObservableProperty]
    public partial string? FiscalZNo { get; set; }

    [ObservableProperty]
    public partial BusinessDayDto? ClosedDay { get; set; }

    /// <summary>
    /// Nullable DateOnly, so "no target date" is null rather than DateOnly's default value.
    /// </summary>
    [ObservableProperty]
    public partial DateOnly? CloseTargetDate { get; set; }

    [ObservableProperty]
    public partial decimal? CarryOverCash { get; set; }

    [ObservableProperty]
    public partial string? EveningReminder { get; set; }

    /// <summary>
    /// This text and the flag below it are separate properties, so a binding reading both can
    /// briefly see a new text with the previous flag until both are set.
    /// </summary>
    [ObservableProperty]
    public partial string? AutoCloseNotice { get; set; }
    [ObservableProperty]
    public partial bool AutoCloseNoticeIsWarning { get; set; }

    [ObservableProperty]
    public partial decimal? DcLeftInDrawer { get; set; }

    /// <summary>
    /// Initialized to Reports, so a new view model starts the day-close flow at that step without
    /// any setter running.
    /// </summary>
    [ObservableProperty]
    public partial DayCloseStep DayCloseStep { get; set; } = DayCloseStep.Reports;

    [ObservableProperty]
    public partial string? DcPreviousDayText { get; set; }

    [ObservableProperty]
    public partial string? DcCheckText { get; set; }

    [ObservableProperty]
    public partial string? DcFiscalOkText { get; set; }

    [ObservableProperty]
    public partial string? DcError { get; set; }

    [ObservableProperty]
    public partial string? DcCountError { get; set; }

    /// <summary>
    /// Defaults to true, so counting by denominations is the starting choice until it is changed.
    /// </summary>
    [ObservableProperty]
    public partial bool DcUseDenominations { get; set; } = true;

    [ObservableProperty]
    public partial string? DcNote { get; set; }

    [ObservableProperty]
    public partial string? DcDateText { get; set; }

    [ObservableProperty]
    public partial CashSessionDto? DcCashResult { get; set; }

    [ObservableProperty]
    public partial string? DcPrintText { get; set; }

    [ObservableProperty]
    public partial string? DcOwnerText { get; set; }

    [ObservableProperty]
    public partial bool DcOwnerCanResend { get; set; }

    [ObservableProperty]
    public partial string? DcNextHint { get; set; }

    [ObservableProperty]
    public partial string? DcBankEodWarning { get; set; }

    [ObservableProperty]
    public partial string? DcBankEodDone { get; set; }

    [ObservableProperty]
    public partial bool ShowAdvanced { get; set; }

    [ObservableProperty]
    public partial bool IsHandoverOpen { get; set; }

    [ObservableProperty]
    public partial string? HoNote { get; set; }

    [ObservableProperty]
    public partial string? HoError { get; set; }

    [ObservableProperty]
    public partial bool IsReportsMenuOpen { get; set; }

    [ObservableProperty]
    public partial bool IsPavo { get; set; }

    [ObservableProperty]
    public partial FiscalReconciliationRunDto? PavoRun { get; set; }

    [ObservableProperty]
    public partial bool IsOpenWithdrawalsVisible { get; set; }

    [ObservableProperty]
    public partial string? OpenWithdrawalWarning { get; set; }

    [ObservableProperty]
    public partial bool IsOwnerDrawOpen { get; set; }

    /// <summary>
    /// A non-nullable decimal, so it reads 0 before any input is assigned.
    /// </summary>
    [ObservableProperty]
    public partial decimal OwnerAmount { get; set; }

    [ObservableProperty]
    public partial OwnerAccountDto? OwnerSelectedAccount { get; set; }

    [ObservableProperty]
    public partial string? OwnerNote { get; set; }

    [ObservableProperty]
    public partial bool IsWithdrawalReportOpen { get; set; }

    [ObservableProperty]
    public partial bool IsOwnerReportOpen { get; set; }

    /// <summary>
    /// Non-nullable DateOnly, so it holds DateOnly's default value until it is assigned.
    /// </summary>
    [ObservableProperty]
    public partial DateOnly ReportMonth { get; set; }

    [ObservableProperty]
    public partial string? ReportPerson { get; set; }
}
