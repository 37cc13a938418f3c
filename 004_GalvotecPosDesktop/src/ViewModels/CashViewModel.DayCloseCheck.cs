/*
 * Refreshes the day-close check screen. Inside RunAsync it loads the current cash session and,
 * only when a session exists, the end-of-day report and the open orders for that session's
 * business date. If the load fails it returns false and changes no state. Otherwise it applies the
 * session and report, refreshes Pavo and fiscal status, checks top-ups, and builds the date texts.
 * It then rebuilds the issue list in a fixed order (open orders oldest first, other registers,
 * top-ups, fiscal, pre-orders), sets the summary texts and non-cash lines, and calls
 * NotifyDayClose last.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class CashViewModel : PageViewModel
{
    /// <summary>
    /// Returns false only when RunAsync reports that loading failed, leaving every field as it was;
    /// otherwise recomputes everything and returns true.
    /// </summary>
    public async Task<bool> RefreshDayCloseAsync()
    {
        // These locals are filled inside the lambda. Without a session they keep these defaults: a
        // null report and no open orders.
        CashSessionDto? session = null;
        EndOfDayReportDto? report = null;
        IReadOnlyList<OrderSummaryDto> open = [];
        var loaded = await RunAsync(
            async token =>
            {
                session = await Ctx.Api.GetCurrentCashSessionAsync(token);
                // The report is requested for CloseTargetDate, which may be null. The open-orders
                // query uses the session's own business date instead.
                report = session is null ? null : await Ctx.Api.GetEndOfDayReportAsync(CloseTargetDate, token);
                open = session is null
                    ? []
                    : (await Ctx.Api.GetOrdersAsync(new OrderQuery { OpenOnly = true, BusinessDate = session.BusinessDate }, token)).Items;
            },
            null,
            null
        );
        if (!loaded)
            return false;

        ApplySession(session);
        _dcReport = report;
        await RefreshPavoAsync();
        // Runs after RefreshPavoAsync, so when a report exists its fiscal reconciliation replaces
        // whatever PavoRun was just set to.
        if (report is not null)
            PavoRun = report.FiscalReconciliation;
        _dcFiscal = await QuietFiscalStatusAsync();

        // Short-circuits: LoadQuietlyAsync runs only when CanTopUp is true, and a failed load
        // counts as having nothing unresolved.
        var unresolvedTopUps = CanTopUp
            && await TopUps.LoadQuietlyAsync()
            && TopUps.HasUnresolved;

        // The first non-null date wins. For example, with no CloseTargetDate and no _dcStatus, the
        // report's business date is used.
        var closeDate =
            CloseTargetDate
            ?? _dcStatus?.BusinessDate
            ?? report?.BusinessDate
            ?? session?.BusinessDate;
        // Formatted with Money.Turkish, so the weekday name follows that culture, e.g.
        // "dd.MM.yyyy" followed by the day name.
        DcDateText = closeDate is DateOnly d
            ? string.Format(Money.Turkish, "{0:dd.MM.yyyy dddd}", d.ToDateTime(TimeOnly.MinValue))
            : null;
        // When not closing in a single operation, this names an earlier day that must be closed
        // first, but only when CloseTargetDate is set. In a single operation it names the oldest
        // pending day. PendingReason fills the {1} slot in both messages.
        DcPreviousDayText = !DcSingleOperation
            ? CloseTargetDate is DateOnly target
                ? string.Format(
                    Money.Turkish,
                    "Önce {0:dd.MM.yyyy} günü kapatılacak: o gün kapatılmamış{1}. Bitince bugünü de kapatabilirsiniz.",
                    target.ToDateTime(TimeOnly.MinValue),
                    PendingReason()
                )
                : null
            : _dcStatus.PendingDay is DateOnly p
                ? string.Format(
                    Money.Turkish,
                    "{0:dd.MM.yyyy} gününden beri kapanmamış günler de bu işlemle kapanır{1}.",
                    p.ToDateTime(TimeOnly.MinValue),
                    PendingReason()
                )
                : null;

        // Cleared and rebuilt on every refresh, so repeated calls never duplicate issues.
        DayCloseIssues.Clear();
        foreach (
            var o in open.OrderBy(static o => o.OpenedAt)
        )
            DayCloseIssues.Add(IssueOf(o));
        // Tek işlemle kapanışta diğer açık kasalar sayılmadan kapanır (sayılan = beklenen);
        // saymak isteyen önce o kasanın bilgisayarından günü kapatır.
        if (DcSingleOperation)
        {
            // In a single operation, this register itself (ordinal name comparison) is skipped. The
            // rest are listed as non-blocking.
            foreach (
                var other in _dcStatus.TargetOpenRegisters.Where(o =>
                    !string.Equals(o, Session?.RegisterName, StringComparison.Ordinal)
                )
            )
                DayCloseIssues.Add(
                    new DayCloseIssue(
                        DayCloseIssueKind.OtherRegisterOpen,
                        $"{other} açık",
                        "Sayılmadan kapanır (sayılan = beklenen). Saymak isterseniz önce o kasanın bilgisayarından günü kapatın.",
                        Blocking: false
                    )
                );
        }
        else if (report is not null)
        {
            // Other open sessions come from the report, excluding this session by Id; each becomes
            // a blocking issue.
            foreach (
                var other in report.CashSessions.Where(s =>
                    s.SessionId != Session?.Id && s.Status == CashSessionStatus.Open
                )
            )
                DayCloseIssues.Add(
                    new DayCloseIssue(
                        DayCloseIssueKind.OtherRegisterOpen,
                        $"{other.RegisterName} açık",
                        "Bu kasanın sayımı kendi bilgisayarından yapılır (Kasa → Gelişmiş → Kör sayım ve kapanış).",
                        Blocking: true
                    )
                );
        }

        // Adds one blocking issue with the unresolved count, e.g. "2 bakiye…", plus an action that
        // opens the list.
        if (unresolvedTopUps)
            DayCloseIssues.Add(
                new DayCloseIssue(
                    DayCloseIssueKind.TopUpUnresolved,
                    $"{TopUps.UnresolvedCount} bakiye yüklemesinin sonucu belirsiz",
                    "Sonucu belirsiz kayıt varken gün kapatılamaz. Listeden yeniden deneyin ya da çözülmüş sayın.",
                    Blocking: true,
                    PrimaryAction: "Listeyi aç"
                )
            );

        // Added only when FiscalProblem returns a message; it warns but does not block.
        if (_dcFiscal is { } fiscal && FiscalProblem(fiscal) is { } fiscalProblem)
            DayCloseIssues.Add(
                new DayCloseIssue(
                    DayCloseIssueKind.Fiscal,
                    "Yazarkasa hazır değil",
                    $"{fiscalProblem}. Gün sonu raporu alınamayabilir; kabloyu/ağı ve cihazı kontrol edin.",
                    Blocking: false,
                    PrimaryAction: "Yeniden dene"
                )
            );

        // Lists each pre-order as "customer (table)", with "-" when there is no table name.
        if (report?.UntransferredPreOrders is { Count: > 0 } preOrders)
            DayCloseIssues.Add(
                new DayCloseIssue(
                    DayCloseIssueKind.PreOrder,
                    "Ön siparişi adisyona aktarılmamış rezervasyon",
                    string.Join(
                        ", ",
                        preOrders.Select(static x =>
                            $"{x.CustomerName} ({x.TableName ?? "-"})"
                        )
                    ),
                    Blocking: false
                )
            );

        // Set only when a fiscal status exists and FiscalProblem finds nothing, so it is never
        // shown alongside the fiscal issue.
        DcFiscalOkText =
            _dcFiscal is { } okFiscal && FiscalProblem(okFiscal) is null
                ? $"Yazarkasa bağlı ({okFiscal.Vendor})"
                : null;
        DcCheckText = DcNoIssues
            ? "Her şey hazır: açık adisyon, fişi bekleyen ödeme ve yarım kalmış iş yok."
            : DcBlocking
                ? "Günü kapatmadan önce bunları bitirin. Her birini buradan çözebilirsiniz."
                : "Engel yok; aşağıdakileri bilginize sunuyoruz.";
        DcNonCash.Clear();
        // Keeps non-cash payment types with a non-zero amount; with no report the sequence is
        // empty. Each line passes 0.0 as its third value.
        foreach (
            var line in report?.ByPaymentType.Where(x =>
                x.Type != PaymentType.Cash && x.Amount != 0
            ) ?? []
        )
            DcNonCash.Add(new DayCloseAmountLine(PaymentLabel(line), line.Amount, 0.0));
        // Called only after all collections and texts are final.
        NotifyDayClose();
        return true;
    }
}

// Günü kapatmanın önünde duran bir madde.
public sealed record DayCloseIssue(
    DayCloseIssueKind Kind,
    string Title,
    string Detail,
    bool Blocking,
    Guid? OrderId = null,
    string? PrimaryAction = null,
    string? SecondaryAction = null
)
{
    /// <summary>
    /// A blocking issue is tagged "Error", anything else "Warning".
    /// </summary>
    public string Tag => Blocking ? "Error" : "Warning";
    public bool HasPrimary => PrimaryAction is not null;
    public bool HasSecondary => SecondaryAction is not null;
}

public sealed record DayCloseStepItem(int Number, string Title, string Subtitle, string State)
{
    /// <summary>
    /// Shows a check mark only when State is exactly "Done" (case-sensitive); otherwise shows the
    /// step number formatted with Money.Turkish, e.g. 3 becomes "3".
    /// </summary>
    public string Mark => State == "Done" ? "✓" : Number.ToString(Money.Turkish);
}

public sealed record DayClosePlanItem(int Number, string Title, string Legal);
