/*
 * Runs the cash screen's day-close wizard, whose current step (Check, Count, Fiscal, Summary, or
 * None when hidden) is held in DayCloseStep. StartDayCloseAsync clears what a previous close left
 * behind, refreshes status through RefreshDayCloseAsync, restores the saved draft and chooses the
 * first step. DcNextAsync, DcBack and DcRecheckAsync then move between steps, and BuildPlan fills
 * DcPlan whenever the Fiscal step is entered. Open orders become DayCloseIssue rows whose commands
 * open payment, cancel an order, open top-ups or recheck; leaving for payment hides the wizard and
 * sets the draft's ResumeOnReturn flag. The derived Dc* texts are re-raised together by
 * NotifyDayClose, and the typed count is mirrored into _draft.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Kasa ekranı: kasa işlemleri ve gün kapanışı sihirbazı.
/// </summary>
public sealed partial class CashViewModel : PageViewModel
{
    /// <summary>Gün kapanış özeti: satış adedi ve ortalama fiş (fiş = ödenmiş adisyon).</summary>
    public string? DcAverageText => _dcReport is { } r && r.SaleCount > r.ClosedOrderCount
        ? string.Format(Money.Turkish, // "{toplam fiş} satış (fiş) · ortalama satış {ortalama}"
            "{0} satış (fiş) · ortalama satış {1}", r.SaleCount, Money.Format(r.AverageTicket, "TRY"))
        : _dcReport is { } r0
            ? string.Format(Money.Turkish, "ortalama {0}", Money.Format(r0.AverageTicket, "TRY"))
            : null;
    /// <summary>
    /// Shows the voided amount with the voided line count in brackets, so 120 voided over 3 lines
    /// gives the formatted 120 TRY followed by "(3)"; with no report both parts fall back to zero.
    /// </summary>
    public string DcVoidsText => string.Format(Money.Turkish,
        "{0} ({1})", Money.Format(_dcReport?.VoidedTotal ?? 0, "TRY"), _dcReport?.VoidedLineCount ?? 0);
    /// <summary>
    /// Comped total, shown as a formatted zero while no report is loaded.
    /// </summary>
    public string DcCompsText => Money.Format(_dcReport?.CompTotal ?? 0, "TRY");
    public bool DcHasReport => _dcReport is not null;

    /// <summary>Kasa farkı: kapanış sonucundan; o yoksa raporun sayılmış kasa oturumlarındaki farkların toplamı.</summary>
    public decimal? DcCashDifference =>
        DcCashResult?.Difference
        ?? (_dcReport?.CashSessions is { Count: > 0 } s && s.Any(x => x.CountedCash is not null)
            ? s.Sum(x => x.Difference ?? 0)
            : null);

    /// <summary>Özet başlığı: kapanan günün tarihi, varsa yazarkasa Z raporu numarasıyla.</summary>
    public string? DcSummaryHeader => ClosedDay is not { } day
        ? null
        : string.IsNullOrEmpty(day.FiscalZReportNo)
            ? string.Format(Money.Turkish, "{0:dd.MM.yyyy dddd}", day.Date.ToDateTime(TimeOnly.MinValue))
            : string.Format(Money.Turkish, "{0:dd.MM.yyyy dddd} · {1}",
                day.Date.ToDateTime(TimeOnly.MinValue), day.FiscalZReportNo);

    /// <summary>
    /// Wraps the closing note in typographic quotes; a blank or whitespace note yields null so the
    /// summary can leave the line out.
    /// </summary>
    public string? DcNoteSummary => string.IsNullOrWhiteSpace(_dcClosedNote) ? null : "“" + _dcClosedNote + "”";

    /// <summary>
    /// True when the reconciliation run reports at least one unresolved document failure, as
    /// counted by PavoTexts.UnresolvedDocumentFailures.
    /// </summary>
    public bool DcPavoDocumentFailed => PavoTexts.UnresolvedDocumentFailures(PavoRun) > 0;
    /// <summary>İşler iki sınıf: e-belge oluşmadı (servis durdu, ödeme alınmış olabilir) ve uyuşmazlık.</summary>
    public string? DcPavoDocumentFailedText => DcPavoDocumentFailed
        ? string.Format(Money.Turkish, "{0} satışta ödeme alındı, e-belge oluşmadı",
            PavoTexts.UnresolvedDocumentFailures(PavoRun))
        : null;

    /// <summary>
    /// Unresolved items that are not document failures, so each unresolved item feeds exactly one
    /// of the two texts: 5 unresolved with 2 document failures gives 3 here; a null run counts as 0
    /// unresolved.
    /// </summary>
    private int DcPavoOtherIssues => (PavoRun?.UnresolvedCount ?? 0) - PavoTexts.UnresolvedDocumentFailures(PavoRun);
    public bool DcPavoIssue => DcPavoOtherIssues > 0;
    /// <summary>
    /// Text exists only while the count above is positive, matching DcPavoIssue.
    /// </summary>
    public string? DcPavoIssueText => DcPavoIssue
        ? string.Format(Money.Turkish, "Pavo'da {0} fiş Lokmo'dan farklı", DcPavoOtherIssues)
        : null;

    /// <summary>
    /// Button label per step: on Fiscal it turns into a retry label once DcError is set, and on
    /// Summary it offers closing the next day while _dcNextPending holds one.
    /// </summary>
    public string? DcPrimaryText => DayCloseStep switch
    {
        DayCloseStep.Check => "Devam",
        DayCloseStep.Count => "Devam",
        DayCloseStep.Fiscal => DcError is null ? "Günü kapat" : "Tekrar dene",
        DayCloseStep.Summary => _dcNextPending is null ? "Bitti" : "Sıradaki günü kapat",
        _ => "Devam"
    };

    /// <summary>
    /// Disabled while the wizard is hidden and, on Check, while any blocking issue remains; on
    /// every other step it stays enabled, including Fiscal after an error so the close can be
    /// retried.
    /// </summary>
    public bool DcPrimaryEnabled => DayCloseStep switch
    {
        DayCloseStep.None => false,
        DayCloseStep.Check => !DcBlocking,
        _ => true
    };

    /// <summary>
    /// Back is offered only from Count and Fiscal: Check is the first step and Summary comes after
    /// the day is already closed.
    /// </summary>
    public bool DcCanGoBack => DayCloseStep is DayCloseStep.Count or DayCloseStep.Fiscal;

    /// <summary>
    /// A null draft is replaced by an empty one; the keypad handler is attached on every call.
    /// </summary>
    private void InitDayClose(DayCloseDraft draft)
    {
        _draft = draft ?? new DayCloseDraft();
        DcKeypad.PropertyChanged += (_, e) =>
        {
            // Only keypad text edits matter here; other property changes are ignored.
            if (e.PropertyName != "Text") return;
            // Typing clears a stale count error left by DcNextAsync or DcChangeLeftInDrawerAsync.
            DcCountError = null;
            // The keypad text goes into the draft only in plain-amount mode; in denomination mode
            // the draft keeps per-denomination counts instead, which RestoreDraft reads back.
            if (!DcUseDenominations) _draft.CountText = DcKeypad.Text;
            NotifyCount();
        };
    }

    /// <summary>
    /// Re-raises the counted amount and its difference properties after any change to the count
    /// input.
    /// </summary>
    private void NotifyCount()
    {
        OnPropertyChanged(nameof(DcCounted));
        OnPropertyChanged(nameof(DcDifference));
        OnPropertyChanged(nameof(DcDifferenceText));
        OnPropertyChanged(nameof(DcHasDifference));
    }

    /// <summary>
    /// Rebuilds the four step rows from the current state; with the wizard hidden the list is left
    /// empty.
    /// </summary>
    private void RebuildSteps()
    {
        DcSteps.Clear();
        if (DayCloseStep == DayCloseStep.None) return;

        // While blocking issues exist, the row shows how many are blocking; once past Check it
        // shows that there are none; on Check without blockers it shows nothing.
        string? checkValue = DcBlocking
            ? string.Format(Money.Turkish, "{0} sorun var", DayCloseIssues.Count(i => i.Blocking))
            : DayCloseStep > DayCloseStep.Check ? "sorun yok" : null;
        // Nothing until the Count step is passed; afterwards the close result's counted cash wins,
        // else the typed count when counting is required, else a not-required label. With no close
        // result, a typed 1500 and counting required, it shows 1500 formatted as TRY.
        string? countValue = DayCloseStep <= DayCloseStep.Count ? null
            : DcCashResult is not null || (DcCounted is not null && DcNeedsCount)
                ? Money.Format(DcCashResult?.CountedCash ?? DcCounted ?? 0, "TRY")
                : "gerekmiyor";

        DcSteps.Add(new DayCloseStepItem(1, "Kontrol", checkValue, DayCloseStepState(DayCloseStep.Check)));
        DcSteps.Add(new DayCloseStepItem(2, "Kasa sayımı", countValue, DayCloseStepState(DayCloseStep.Count)));
        DcSteps.Add(new DayCloseStepItem(3, "Yazarkasa", "gün sonu raporu", DayCloseStepState(DayCloseStep.Fiscal)));
        DcSteps.Add(new DayCloseStepItem(4, "Özet", null,
            DayCloseStep == DayCloseStep.Summary ? "Current" : "Todo"));
    }

    // ---- Akış: Kontrol → Kasa sayımı → Gün kapanışı → Özet ----------------

    /// <summary>Gün kapanışını başlatır: önceki kapanışın durumunu sıfırlar, kontrolü okur ve ilk adımı seçer.</summary>
    [RelayCommand]
    private async Task StartDayCloseAsync()
    {
        // Does nothing unless CanClose allows a close.
        if (!CanClose) return;
        // Every field from a previous close is cleared so an earlier day's summary, count or
        // next-day hint cannot show in this run.
        _draft.ResumeOnReturn = false;
        DcError = null;
        DcCountError = null;
        DcPrintText = null;
        DcNextHint = null;
        ClosedDay = null;
        FiscalZNo = null;
        CloseTargetDate = null;
        _dcCashClosedHere = false;
        _dcClosedNote = null;
        DcCashResult = null;
        DcLeftInDrawer = null;
        _dcClosedDays = Array.Empty<BusinessDayDto>();
        _dcUncounted = 0;
        _dcAutoMode = false;
        _dcNextPending = null;
        _dcStatus = null;

        // When the refresh fails the method stops and the step is left as it was.
        if (!await RefreshDayCloseAsync()) return;

        // The saved draft is restored before the step is chosen, so a count typed earlier is still
        // in place.
        RestoreDraft();
        // Any issue, even a non-blocking one, opens Check so it is seen; otherwise Count when
        // counting is needed, else straight to Fiscal.
        DayCloseStep = DcBlocking || !DcNoIssues ? DayCloseStep.Check
            : DcNeedsCount ? DayCloseStep.Count : DayCloseStep.Fiscal;
        // The plan is built here only for the direct jump to Fiscal; the other paths build it when
        // they reach that step.
        if (DayCloseStep == DayCloseStep.Fiscal) BuildPlan();
    }

    /// <summary>
    /// A 403 or 404 from the server or a NotSupportedException yields null, so status is treated as
    /// unavailable instead of failing; other exceptions propagate.
    /// </summary>
    private async Task<DayCloseStatusDto?> TryDayCloseStatusAsync(CancellationToken ct)
    {
        try { return await Ctx.Api.GetDayCloseStatusAsync(ct); }
        catch (ApiException ex) when ((int)ex.Status is 403 or 404) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>Hedef günün neden kapatılamadığı: açık adisyon sayısı ve açık kasalar. Durum hedef güne ait
    /// değilse boş döner.</summary>
    private string PendingReason()
    {
        // Empty when no status is loaded or the status describes another day than CloseTargetDate.
        if (_dcStatus is not { } s || s.TargetDay != CloseTargetDate) return string.Empty;
        var parts = new List<string>();
        if (s.TargetOpenOrderCount > 0) parts.Add(string.Format(Money.Turkish, "{0} açık adisyon", s.TargetOpenOrderCount));
        if (s.TargetOpenRegisters.Count > 0)
            parts.Add(string.Format(Money.Turkish, "açık kasa: {0}", string.Join(", ", s.TargetOpenRegisters)));
        // The "; " prefix lets the result be appended to a sentence: 2 open orders and registers A
        // and B give "; 2 açık adisyon, açık kasa: A, B".
        return parts.Count > 0 ? "; " + string.Join(", ", parts) : string.Empty;
    }

    /// <summary>
    /// Maps an order to one issue, tested in order: fiscal recovery, awaiting receipt, partly paid,
    /// then plain open order; each kind is created with the same true flag and the order's Id.
    /// </summary>
    private DayCloseIssue IssueOf(OrderSummaryDto o)
    {
        // Orders without a table name are labelled by their order type and number.
        var name = string.IsNullOrWhiteSpace(o.TableName)
            ? string.Format(Money.Turkish, "{0} #{1}", DisplayNames.Of(o.Type), o.OrderNo)
            : o.TableName;
        if (o.FiscalRecoveryRequired)
            return new DayCloseIssue(DayCloseIssueKind.FiscalRecovery,
                string.Format(Money.Turkish, "{0} · yazarkasa sonucu belirsiz", name),
                "Kart çekildi mi, fiş çıktı mı bilinmiyor. Ödeme ekranında cihazı sorgulayıp çözün.",
                true, o.Id, "Çöz", null);
        if (o.AwaitingFiscalReceipt)
            return new DayCloseIssue(DayCloseIssueKind.AwaitingReceipt,
                string.Format(Money.Turkish, "{0} · ödendi, fişi kesilmedi", name),
                string.Format(Money.Turkish, "{0} alındı · yazarkasa fişi bekliyor",
                    Money.Format(o.PaidAmount, "TRY")),
                true, o.Id, "Fişi kes", "Ödemeye git");

        // Partly paid needs the PartiallyPaid status and a paid amount strictly between zero and
        // the total; total 500 with 200 paid shows 300 remaining, and anything else falls through
        // to the open-order case.
        if (o.Status == OrderStatus.PartiallyPaid && o.PaidAmount > 0 && o.PaidAmount < o.TotalAmount)
            return new DayCloseIssue(DayCloseIssueKind.PartlyPaid,
                string.Format(Money.Turkish, "{0} · kısmen ödendi", name),
                string.Format(Money.Turkish, "{0} ödendi · kalan {1} · {2} · {3:HH:mm}'den beri",
                    Money.Format(o.PaidAmount, "TRY"),
                    Money.Format(o.TotalAmount - o.PaidAmount, "TRY"),
                    o.WaiterName, o.OpenedAt.ToLocalTime()),
                true, o.Id, "Ödemeye git", null);

        // Geçmiş güne ait açık adisyon için ödemenin yanında "İptal et" de sunulur.
        bool previous = _dcStatus is not null && o.BusinessDate < _dcStatus.BusinessDate;
        // "İptal et" is offered only for an order from an earlier business day than the status;
        // DcSecondaryAsync recognises cancellation by this exact label.
        return new DayCloseIssue(DayCloseIssueKind.OpenOrder,
            string.Format(Money.Turkish, previous // "… · 15.02 gününden açık adisyon"
                ? "{0} · {1:dd.MM} gününden açık adisyon" : "{0} · açık adisyon",
                name, o.BusinessDate.ToDateTime(TimeOnly.MinValue)),
            string.Format(Money.Turkish, "{0} kişi · {1} · {2} · {3:HH:mm}'den beri",
                o.GuestCount, Money.Format(o.TotalAmount, "TRY"), o.WaiterName, o.OpenedAt.ToLocalTime()),
            true, o.Id, "Ödemeye git", previous ? "İptal et" : null);
    }

    /// <summary>
    /// No problem only when the device is configured, not Unavailable, has paper, its cover is
    /// closed and no receipt is open; otherwise the device description is returned without trailing
    /// periods.
    /// </summary>
    private static string? FiscalProblem(FiscalStatusDto f) =>
        f.IsConfigured && f.Health != FiscalHealthStatus.Unavailable && !f.PaperOut && !f.CoverOpen && !f.ReceiptOpen
            ? null : f.Description.TrimEnd('.');

    /// <summary>
    /// API, network, timeout and cancellation errors yield null, so a failed fiscal status read
    /// does not abort the caller.
    /// </summary>
    private async Task<FiscalStatusDto?> QuietFiscalStatusAsync()
    {
        try { return await Ctx.Api.GetFiscalStatusAsync(PageToken); }
        catch (Exception e) when (e is ApiException or HttpRequestException or TimeoutException
            or TaskCanceledException) { return null; }
    }

    /// <summary>
    /// A meal card with a known card type is labelled with both the payment type and the card type.
    /// </summary>
    private static string PaymentLabel(PaymentTypeTotalDto p) =>
        p.Type == PaymentType.MealCard && p.MealCardType is { } mc
            ? DisplayNames.Of(p.Type) + " · " + DisplayNames.Of(mc)
            : DisplayNames.Of(p.Type);

    private void RestoreDraft()
    {
        // The draft belongs to one register session; a draft saved under another session is
        // cleared and then stamped with the current one.
        if (_draft.SessionId is { } sessionId && sessionId != Session?.Id) _draft.Clear();
        _draft.SessionId = Session?.Id;

        // Denomination counts are restored only in denomination mode; denominations missing from
        // the draft get 0.
        if (_draft.UseDenominations)
            foreach (var item in Counts)
                item.Count = _draft.Denominations.GetValueOrDefault(item.Denomination);

        DcUseDenominations = _draft.UseDenominations;
        // Setting the keypad text raises the handler from InitDayClose, which also clears
        // DcCountError.
        DcKeypad.Text = _draft.CountText ?? string.Empty;
        DcNote = _draft.Note;
        NotifyCount();
    }

    /// <summary>Gün kapanışı sihirbazının bağlı tüm özelliklerini yeniden bildirir.</summary>
    internal void NotifyDayClose()
    {
        // Any new Dc* property bound in the view must be added to this list, or it will not
        // refresh after a status reload.
        foreach (var n in new[]
        {
            nameof(DcBlocking), nameof(DcNoIssues), nameof(DcNeedsCount), nameof(DcShowExpected),
            nameof(DcBlind), nameof(DcExpectedLines), nameof(DcCountInfo), nameof(DcNetSales),
            nameof(DcOrderCount), nameof(DcAverageText), nameof(DcVoidsText), nameof(DcCompsText),
            nameof(DcHasReport), nameof(DcCarrySummary), nameof(DcDaysText), nameof(DcLeftInDrawerText),
            nameof(DcPrimaryText), nameof(DcCashDifference), nameof(DcCashOpsText), nameof(DcSummaryHeader),
            nameof(DcNoteSummary), nameof(DcPavoIssue), nameof(DcPavoIssueText),
            nameof(DcPavoDocumentFailed), nameof(DcPavoDocumentFailedText), nameof(DcPrimaryEnabled)
        })
            OnPropertyChanged(n);
        // The count properties and the step list depend on the same state, so they are refreshed
        // last.
        NotifyCount();
        RebuildSteps();
    }

    /// <summary>Kontrol adımındaki sorunun birincil eylemi: ödemeye gider, bekleyen fişi işler,
    /// yükleme ekranını açar ya da yazarkasayı yeniden denetler.</summary>
    [RelayCommand]
    private async Task DcPrimaryAsync(DayCloseIssue? issue)
    {
        if (issue is null) return;
        switch (issue.Kind)
        {
            case DayCloseIssueKind.AwaitingReceipt:
                // An issue without an order id is ignored.
                if (issue.OrderId is not { } receiptOrderId) return;
                await RunAsync(async ct =>
                {
                    // The order is fetched again first; if it was closed or cancelled in the
                    // meantime, the method only rechecks instead of opening payment.
                    var o = await Ctx.Api.GetOrderAsync(receiptOrderId, ct);
                    if (o.Status is OrderStatus.Closed or OrderStatus.Cancelled)
                    { await DcRecheckAsync(); return; }
                    await GoToPaymentAsync(receiptOrderId);
                });
                // The recheck runs after RunAsync returns, whatever its outcome.
                await DcRecheckAsync();
                break;
            // These kinds go straight to the payment screen for their order.
            case DayCloseIssueKind.FiscalRecovery or DayCloseIssueKind.OpenOrder or DayCloseIssueKind.PartlyPaid:
                if (issue.OrderId is not { } orderId) return;
                await GoToPaymentAsync(orderId);
                break;
            case DayCloseIssueKind.TopUpUnresolved:
                // Unresolved top-ups are handled on the top-up screen.
                await TopUps.OpenCommand.ExecuteAsync(null);
                break;
            case DayCloseIssueKind.Fiscal:
                // A fiscal device problem is retried by reading status again.
                await DcRecheckAsync();
                break;
        }
    }

    /// <summary>Kontrol adımı ikincil eylemi: eski günün açık adisyonunu onayla iptal eder;
    /// diğer durumlarda ödemeye gider.</summary>
    [RelayCommand]
    private async Task DcSecondaryAsync(DayCloseIssue? issue)
    {
        if (issue?.OrderId is not { } id) return;
        // The label is compared as an exact string; anything other than the cancel label opens
        // payment.
        if (issue.SecondaryAction != "İptal et") { await GoToPaymentAsync(id); return; }
        // A reason is required; closing the dialog without one ends the command.
        var reason = await Ctx.Dialogs.AskReasonAsync("İptal nedeni",
            new[] { "Unutulmuş adisyon", "Müşteri ödemeden ayrıldı" }, true);
        if (reason is null) return;
        if (await RunAsync(async ct =>
            {
                // Cancellation runs through an approval for OrderVoid, with the approver's pin
                // passed to the API call.
                var result = await Ctx.Approvals.RunAsync(
                    Permission.OrderVoid, "Eski günün açık adisyonunu iptal et",
                    pin => Ctx.Api.CancelOrderAsync(id, new CancelOrderRequest { Reason = reason }, pin, null, ct));
                // A declined or unfinished approval becomes an exception instead of a normal
                // return from the delegate.
                if (!result.Completed) throw new OperationCanceledException();
            }))
            await DcRecheckAsync();
    }

    private Task GoToPaymentAsync(Guid orderId)
    {
        // The draft is flagged to resume the wizard after returning from payment.
        _draft.ResumeOnReturn = true;
        DayCloseStep = DayCloseStep.None;  // wizard gizlenmiş olmalı, yoksa PaymentPage ekranın üzerinde perde olur
        return Ctx.Navigator.ToPaymentAsync(orderId);
    }

    [RelayCommand]
    private async Task DcRecheckAsync()
    {
        // The step from before the refresh decides which transition applies below.
        var step = DayCloseStep;
        if (!await RefreshDayCloseAsync()) return;
        // Otomatik modda sorun kalmadıysa kapanış kendiliğinden tamamlanabilir.
        if (!(_dcAutoMode && DcNoIssues && await TryAutoCompleteAsync()))
        {
            // From Check with every issue resolved, it moves forward; from a later step where
            // blocking issues reappeared, it drops back to Check. The auto-completion above runs
            // only in auto mode with no issues, and when it succeeds no step change is made.
            if (step == DayCloseStep.Check && DcNoIssues)
                DayCloseStep = DcNeedsCount ? DayCloseStep.Count : DayCloseStep.Fiscal;
            else if (step > DayCloseStep.Check && DcBlocking) DayCloseStep = DayCloseStep.Check;
            // The plan is rebuilt whenever the wizard ends up on Fiscal, so the counted amount in
            // it is current.
            if (DayCloseStep == DayCloseStep.Fiscal) BuildPlan();
        }
    }

    [RelayCommand]
    private async Task DcNextAsync()
    {
        switch (DayCloseStep)
        {
            case DayCloseStep.Check:
                // With blocking issues the button does nothing; DcPrimaryEnabled already keeps it
                // disabled.
                if (!DcBlocking)
                {
                    DayCloseStep = DcNeedsCount ? DayCloseStep.Count : DayCloseStep.Fiscal;
                    if (DayCloseStep == DayCloseStep.Fiscal) BuildPlan();
                }
                break;
            case DayCloseStep.Count:
                // Only a missing count is rejected; 0 is accepted for an empty drawer.
                if (DcNeedsCount && DcCounted is null)
                {
                    DcCountError = "Çekmecedeki nakdi yazın (çekmece boşsa 0).";
                    return;
                }
                // The plan is filled before the step changes, so it is already there when Fiscal
                // is shown.
                BuildPlan();
                DayCloseStep = DayCloseStep.Fiscal;
                break;
            case DayCloseStep.Fiscal:
                await RunDayCloseAsync();
                break;
            case DayCloseStep.Summary:
                await FinishDayCloseAsync();
                break;
        }
    }

    [RelayCommand]
    private void DcBack()
    {
        // Clearing the error resets the Fiscal button from retry to its normal label.
        DcError = null;
        // From Fiscal it skips Count when no count is needed; other steps stay unchanged.
        DayCloseStep = DayCloseStep switch
        {
            DayCloseStep.Fiscal => DcNeedsCount ? DayCloseStep.Count : DayCloseStep.Check,
            DayCloseStep.Count => DayCloseStep.Check,
            var s => s
        };
    }

    /// <summary>✕: özet adımında kapanışı bitirir; diğer adımlarda sihirbazı gizler.</summary>
    [RelayCommand]
    private async Task DcCloseAsync()
    {
        // On Summary the close is finished; elsewhere the wizard is only hidden and its state is
        // kept.
        if (DayCloseStep == DayCloseStep.Summary) { await FinishDayCloseAsync(); return; }
        DayCloseStep = DayCloseStep.None;
    }

    [RelayCommand]
    private async Task DcChangeLeftInDrawerAsync()
    {
        // The amount left in the drawer can only be set after a count exists.
        if (DcCounted is not { } counted) { DcCountError = "Çekmecedeki nakdi yazın (çekmece boşsa 0)."; return; }
        var amount = await Ctx.Dialogs.AskAmountAsync(
            "Kasada bırakılan nakit", DcLeftInDrawer ?? counted, true);
        if (amount is null) return;
        // Leaving more than was counted is refused: counted 2000, entering 2500 sets an error.
        if (amount.Value > counted)
        {
            DcCountError = "Bırakılan tutar sayılandan büyük olamaz.";
            return;
        }
        // Entering the full counted amount is stored as null, the same as no choice; counted 2000
        // with 500 entered stores 500.
        DcLeftInDrawer = amount.Value == counted ? null : amount;
    }

    [RelayCommand]
    private void DcToggleDenominations()
    {
        // Switching on reloads the saved per-denomination counts.
        if (!DcUseDenominations)
        {
            foreach (var item in Counts)
                item.Count = _draft.Denominations.GetValueOrDefault(item.Denomination);
            DcUseDenominations = true;
        }
        else
        {
            // DcUseDenominations is turned off before SetValue, so any text change it raises is
            // handled as plain keypad input; a zero total leaves the keypad empty.
            DcUseDenominations = false;
            DcKeypad.SetValue(CountedTotal == 0 ? null : CountedTotal);
        }
        NotifyCount();
    }

    /// <summary>
    /// Numbers plan rows consecutively; i is advanced only when a row is added, so there are four
    /// rows with IsPavo and three without.
    /// </summary>
    private void BuildPlan()
    {
        DcPlan.Clear();
        int i = 1;
        // Without a count the counted amount is shown as 0.
        DcPlan.Add(new DayClosePlanItem(i++, "Kasa kapanır",
            DcNeedsCount
                ? string.Format(Money.Turkish, "kasa kapanışı · sayılan {0}",
                    Money.Format(DcCounted ?? 0, "TRY"))
                : "kasa kapanışı · yapıldı"));
        if (IsPavo) DcPlan.Add(new DayClosePlanItem(i++, "Pavo ile karşılaştırılır",
            "otomatik mutabakat · yalnız uyuşmazlık varsa özette gösterilir"));
        // Only a status that explicitly says the day needs no Z report gives the no-report row; a
        // missing status or true uses ZPlanTexts.
        var (zTitle, zNote) = _dcStatus is { TargetNeedsFiscalZ: false }
            ? ("Yazarkasa raporu gerekmiyor", "bu günde fiş kesilmemiş; gün yalnız Lokmo'da kapanır")
            : ZPlanTexts();
        DcPlan.Add(new DayClosePlanItem(i++, zTitle, zNote));
        // The last row takes i without advancing it.
        DcPlan.Add(new DayClosePlanItem(i, "Gün kilitlenir, rapor yazdırılır, patrona gönderilir",
            "POS gün sonu · rapor yazıcısı · Patron uygulaması (açıksa)"));
    }

}
