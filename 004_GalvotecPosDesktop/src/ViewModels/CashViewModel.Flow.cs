using System.Collections.ObjectModel;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.Reports;
using Strings = Galvotec.Pos.Desktop.Resources.Strings;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Kasa ekranının kurulumu ve gün kapanış sihirbazının "Günü kapat" adımı.</summary>
public sealed partial class CashViewModel
{
    public CashViewModel(PageContext ctx, DayCloseDraft draft, Lazy<ISessionFlow> sessionFlow,
        IDeviceCredentialStore? devices = null, IUpdateNotice? updates = null, IExecFilterStore? execStore = null)
        : base(ctx)
    {
        _devices = devices;
        _updates = updates;
        _execStore = execStore;
        OpeningKeypad = new KeypadModel();
        DcKeypad = new KeypadModel();
        Counts = Denominations.Select(MakeDenomination).ToList();
        DayCloseIssues = new ObservableCollection<DayCloseIssue>();
        DcSteps = new ObservableCollection<DayCloseStepItem>();
        DcPlan = new ObservableCollection<DayClosePlanItem>();
        DcNonCash = new ObservableCollection<DayCloseAmountLine>();
        DcPayments = new ObservableCollection<DayCloseAmountLine>();
        TopUpAccess = new CounterTopUpAccessModel(ctx);
        TopUps = new CounterTopUpPanelViewModel(ctx, TopUpAccess, Ct, Reload);
        ReportMonth = DateOnly.FromDateTime(DateTime.Today);
        Clock = () => DateTimeOffset.Now;
        InitDayClose(draft);
        InitHandover(sessionFlow);
    }

    /// <summary>Beklenen nakit yalnız sayım gerekiyorsa ve sunucu beklenen tutarı gönderdiyse (kör sayım değilse) gösterilir.</summary>
    public bool DcShowExpected => DcNeedsCount && Session?.ExpectedCash is not null;

    /// <summary>Devirde beklenen nakit, sunucu gönderdiyse gösterilir.</summary>
    public bool HoShowExpected => Session?.ExpectedCash is not null;

    /// <summary>"Günü kapat": gerekiyorsa kasa sayılan tutarla kapanır, sonra gün (Z raporu ile) kapatılır.</summary>
    private async Task RunDayCloseAsync()
    {
        DcError = null;
        var target = CloseTargetDate;
        var ok = await RunAsync(async ct =>
        {
            if (DcNeedsCount && !_dcCashClosedHere && Session is { } session)
            {
                var counts = DcUseDenominations
                    ? Counts.Where(c => c.Count > 0).Select(c => new CashCountDto { Denomination = c.Denomination, Count = c.Count }).ToList()
                    : null;
                var cash = await Ctx.Approvals.RunAsync(Permission.CloseShift, Strings.Cash_CloseTitle,
                    pin => Ctx.Api.CloseCashSessionAsync(session.Id, new CloseCashSessionRequest
                    {
                        CountedTotal = DcCounted,
                        Counts = counts,
                        Note = DcNote,
                        LeftInDrawer = DcLeftInDrawer,
                    }, pin, ct));
                if (!cash.Completed) throw new OperationCanceledException();
                DcCashResult = cash.Value;
                _dcCashClosedHere = true;
                _dcClosedNote = DcNote;
                ApplySession(cash.Value);
            }

            var day = await Ctx.Approvals.RunAsync(Permission.CloseShift, Strings.Eod_CloseDay,
                pin => Ctx.Api.CloseDayAsync(new CloseDayRequest { BusinessDate = target }, pin, ct));
            if (!day.Completed) throw new OperationCanceledException();
            ClosedDay = day.Value;
            FiscalZNo = day.Value?.FiscalZReportNo;
            DcBankEodWarning = day.Value?.BankEodWarning;
            _dcClosedDays = day.Value is { } closed ? [closed] : Array.Empty<BusinessDayDto>();

            // Kapanmamış bir gün daha varsa özet sonrası sihirbaz onun için yeniden açılır.
            var status = await TryDayCloseStatusAsync(ct);
            _dcNextPending = status?.PendingDay is { } pending && pending != target ? pending : null;
        }, Strings.Eod_ZRunning);

        if (!ok)
        {
            DcError ??= "Gün kapatılamadı. Sorunu giderip yeniden deneyin.";
            return;
        }
        _draft.ResumeOnReturn = false;
        _draft.CountText = null;
        _draft.Denominations.Clear();
        DcNextHint = _dcNextPending is { } next
            ? string.Format(Money.Turkish, "Sırada {0:dd.MM.yyyy} günü var.", next.ToDateTime(TimeOnly.MinValue))
            : null;
        DayCloseStep = DayCloseStep.Summary;
        NotifyDayClose();
    }
}
