/*
 * Handles petty-cash withdrawals and owner draws against the open cash session, along with their
 * monthly reports. Each write action gathers input through dialogs and then runs inside RunAsync.
 * The API call goes through Ctx.Approvals: withdrawals choose the permission from the approval
 * limit, while owner draws always use OwnerCash. When approval completes, Session is updated. Open
 * withdrawals, owner accounts and report rows live in observable collections that are cleared and
 * refilled on every load. ReportMonth and the report filters feed the two loaders, and
 * CurrentReportTable turns whichever report is open into one matrix shared by CSV export and PDF
 * printing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Domain.Pdf;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels;

// ─────────────────────────────────────────────────────────────────────────
// Harcama parası ve patron çekimi — Kasa rafındaki iki ayrı sayfa.
//
// HARCAMA PARASI: kasadan çıkar, kasa ayarındaki onay sınırını aşan tutarda
// onaya takılır.
//
// PATRON ÇEKİMİ: patronun kendi parası, toplamdan düşer. Hangi hesaptan
// çıktığı kayıtlı olmalı.
// ─────────────────────────────────────────────────────────────────────────
public sealed partial class CashViewModel
{
    /// <summary>
    /// Null until a withdrawal report has been loaded, so the summary line stays empty before the
    /// first load.
    /// </summary>
    public string? WithdrawalSummaryText =>
        WithdrawalReport is { } r
            ? $"Çekilen {Money.Format(r.TotalWithdrawn)} · Harcanan {Money.Format(r.TotalSpent)} · " +
              $"Dönen {Money.Format(r.TotalReturned)} · Açık {r.OpenCount}"
            : null;

    /// <summary>
    /// The per-account part is appended only when ByAccount has entries; otherwise the line ends at
    /// the net total.
    /// </summary>
    public string? OwnerSummaryText =>
        OwnerReport is { } r
            ? $"Toplam {Money.Format(r.Gross)} · Düzeltilen {Money.Format(r.Reversed)} · Net {Money.Format(r.Net)}" +
              (r.ByAccount.Count > 0
                  ? " · " + string.Join(", ", r.ByAccount.Select(a => a.AccountName + ": " + Money.Format(a.Net)))
                  : "")
            : null;

    private async Task RefreshOpenWithdrawalsAsync(CancellationToken ct)
    {
        // Without access the method returns early, leaving the list and the warning untouched.
        if (!HasOpenWithdrawalAccess) return;
        try
        {
            var open = await Ctx.Api.GetOpenCashWithdrawalsAsync(ct);
            // Clearing and refilling keeps the same bound collection instance instead of replacing
            // it.
            OpenWithdrawals.Clear();
            foreach (var w in open) OpenWithdrawals.Add(w);
            OpenWithdrawalWarning = CashOpsTexts.CountWarning(open);
            // Raised by hand so bindings re-read the flag after the list contents change.
            OnPropertyChanged(nameof(HasOpenWithdrawals));
        }
        catch (ApiException)
        {
            // An API failure only clears the warning; the previously loaded list stays as it was.
            OpenWithdrawalWarning = null;
        }
    }

    [RelayCommand]
    private async Task WithdrawAsync()
    {
        if (Session is null) return;
        var amount = await Ctx.Dialogs.AskAmountAsync("Çekilecek tutar", null, true, null);
        // This pattern rejects a cancelled dialog (null) as well as zero or negative amounts.
        if (amount is not > 0m) return;
        var category = await Ctx.Dialogs.AskReasonAsync("Sebep", CashOpsTexts.Categories, true);
        if (string.IsNullOrWhiteSpace(category)) return;
        // A cancelled pick or a blank name aborts the whole withdrawal before any API call is
        // made.
        var person = await PickReceiverAsync();
        if (person is null || string.IsNullOrWhiteSpace(person.Name)) return;
        // The session id is read once here, so the request targets the session seen when the
        // command started.
        var id = Session.Id;
        await RunAsync(async ct =>
        {
            // The limit is fetched on every withdrawal rather than cached.
            var limit = (await Ctx.Api.GetCashWithdrawalSettingsAsync(ct)).ApprovalLimit;
            // A null or zero limit means no limit. With a limit of 500, an amount of 600 is over
            // the limit and uses CloseShift; an amount of 500 is not and uses OpenShift.
            var overLimit = limit is > 0m && amount > limit;
            var request = new CashWithdrawalRequest
            {
                Amount = amount.Value,
                Category = category,
                ReceivedByUserId = person.Id,
                ReceivedByName = person.Name.Trim()
            };
            var result = await Ctx.Approvals.RunAsync<CashSessionDto>(
                overLimit ? Permission.CloseShift : Permission.OpenShift,
                "Harcama parası ver",
                pin => Ctx.Api.AddCashWithdrawalAsync(id, request, pin, ct),
                overLimit);
            // If approval is cancelled or denied, neither the session nor the open list changes.
            if (!result.Completed) return;
            ApplySession(result.Value);
            await RefreshOpenWithdrawalsAsync(ct);
        });
    }

    // Cihazın giriş listesindeki kişilerden seçtiriyoruz; listede yoksa ya da liste
    // alınamazsa adı elle yazılıyor.
    private async Task<ReceiverChoice?> PickReceiverAsync()
    {
        // Starts empty so that a missing device or a failed fetch both fall through to the
        // typed-name prompt.
        IReadOnlyList<LoginUserDto> users = Array.Empty<LoginUserDto>();
        try
        {
            if (_devices?.Current is { } device)
                users = await Ctx.Api.GetLoginUsersAsync(device, CancellationToken.None);
        }
        catch (ApiException)
        {
            users = Array.Empty<LoginUserDto>();
        }
        if (users.Count > 0)
        {
            // A sentinel choice appended to the list; it is recognised by reference below, so a
            // user whose name matches its text is never mistaken for it.
            var other = new ReceiverChoice(null, "Listede yok, adını yazacağım", null);
            var choices = users.Select(u => new ReceiverChoice(u.Id, u.Name, u.RoleName)).Append(other).ToList();
            var picked = await Ctx.Dialogs.PickAsync<ReceiverChoice>("Parayı alan", choices, c => c.Name, c => c.Detail);
            // Cancelling the list returns null instead of falling back to the text prompt.
            if (picked is null) return null;
            if (!ReferenceEquals(picked, other)) return picked;
        }
        var name = await Ctx.Dialogs.AskTextAsync("Parayı alan", null, 60);
        // A typed name carries no user id, so the request sends a null ReceivedByUserId.
        return string.IsNullOrWhiteSpace(name) ? null : new ReceiverChoice(null, name, null);
    }

    [RelayCommand]
    private Task ShowOpenWithdrawalsAsync() => RunAsync(async ct =>
    {
        await RefreshOpenWithdrawalsAsync(ct);
        IsOpenWithdrawalsVisible = true;
    });

    [RelayCommand]
    private void CloseOpenWithdrawals() => IsOpenWithdrawalsVisible = false;

    [RelayCommand]
    private async Task SettleWithdrawalAsync(OpenCashWithdrawalDto? row)
    {
        if (row is null) return;
        var spent = await Ctx.Dialogs.AskAmountAsync("Harcanan tutar", null, true, Money.Format(row.Amount));
        // Zero is accepted, meaning nothing was spent; null (cancel) and negative values stop
        // here.
        if (spent is null or < 0m) return;
        // If 500 was handed out and 400 spent, diff is 100 and is returned to the till. If 650 was
        // spent, diff is -150, an overspend of 150.
        var diff = row.Amount - spent.Value;
        var message = diff < 0m
            ? CashOpsTexts.OverspendConfirm(Money.Format(row.Amount), Money.Format(spent.Value), Money.Format(-diff))
            : CashOpsTexts.SettleConfirm(Money.Format(row.Amount), Money.Format(spent.Value), Money.Format(diff));
        // The final argument is true only for an overspend.
        if (!await Ctx.Dialogs.ConfirmAsync("Harcama parasını kapat", message, null, null, diff < 0m)) return;
        var note = await Ctx.Dialogs.AskTextAsync("Not (isteğe bağlı)", null, 300);
        await RunAsync(async ct =>
        {
            // The limit is fetched only when there is an overspend. The overspent amount (-diff)
            // is what gets compared with it, so 150 over against a limit of 100 needs CloseShift.
            decimal? limit = diff < 0m ? (await Ctx.Api.GetCashWithdrawalSettingsAsync(ct)).ApprovalLimit : null;
            var overLimit = limit is > 0m && -diff > limit;
            var result = await Ctx.Approvals.RunAsync<bool>(
                overLimit ? Permission.CloseShift : Permission.OpenShift,
                "Harcama parasını kapat",
                async pin =>
                {
                    await Ctx.Api.SettleCashWithdrawalAsync(row.Id,
                        new CashWithdrawalSettleRequest { SpentAmount = spent.Value, Note = note }, pin, ct);
                    return true;
                },
                overLimit);
            if (!result.Completed) return;
            // The settle call returns no session, so the current session is fetched again to pick
            // up the changed totals.
            ApplySession(await Ctx.Api.GetCurrentCashSessionAsync(ct));
            await RefreshOpenWithdrawalsAsync(ct);
        });
    }

    [RelayCommand]
    private async Task StartOwnerDrawAsync()
    {
        // Owner draws require both an open session and CanOwnerCash.
        if (Session is null || !CanOwnerCash) return;
        var amount = await Ctx.Dialogs.AskAmountAsync("Çekilen tutar", null, true, null);
        if (amount is not > 0m) return;
        await RunAsync(async ct =>
        {
            // Accounts are loaded before the panel opens so that the first active account can be
            // preselected; if there are none, the selection is null.
            await LoadOwnerAccountsAsync(ct);
            OwnerAmount = amount.Value;
            OwnerSelectedAccount = OwnerAccounts.FirstOrDefault();
            OwnerNote = null;
            IsOwnerDrawOpen = true;
        });
    }

    public bool HasOwnerAccounts => OwnerAccounts.Count > 0;

    private async Task LoadOwnerAccountsAsync(CancellationToken ct)
    {
        var accounts = await Ctx.Api.GetOwnerAccountsAsync(ct);
        OwnerAccounts.Clear();
        // Inactive accounts are filtered out, so they can never be chosen for a draw.
        foreach (var account in accounts.Where(a => a.IsActive)) OwnerAccounts.Add(account);
        OnPropertyChanged(nameof(HasOwnerAccounts));
    }

    [RelayCommand]
    private void CancelOwnerDraw() => IsOwnerDrawOpen = false;

    [RelayCommand]
    private async Task ConfirmOwnerDrawAsync()
    {
        if (Session is null) return;
        // An account is mandatory only when some are available. With none, Guid.Empty is sent as
        // the account id.
        if (HasOwnerAccounts && OwnerSelectedAccount is null) return;
        var id = Session.Id;
        // The request is built from the panel fields at the moment of confirmation, before
        // RunAsync starts.
        var request = new OwnerDrawRequest
        {
            Amount = OwnerAmount,
            OwnerAccountId = OwnerSelectedAccount?.Id ?? Guid.Empty,
            Note = OwnerNote
        };
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync<CashSessionDto>(
                Permission.OwnerCash, "Patron çekimi",
                pin => Ctx.Api.AddOwnerDrawAsync(id, request, pin, ct), true);
            if (!result.Completed) return;
            ApplySession(result.Value);
            // The panel stays open when approval does not complete, so the user can retry.
            IsOwnerDrawOpen = false;
        });
    }

    [RelayCommand]
    private async Task ReverseOwnerDrawAsync(OwnerDrawRowDto? row)
    {
        // Rows that are already reversed are ignored, so the same draw cannot be reversed twice.
        if (row is null || row.IsReversed) return;
        if (!await Ctx.Dialogs.ConfirmAsync("Patron çekimini düzelt",
                CashOpsTexts.ReverseConfirm(Money.Format(row.Amount)), null, null, true)) return;
        await RunAsync(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync<bool>(
                Permission.OwnerCash, "Patron çekimini düzelt",
                async pin =>
                {
                    await Ctx.Api.ReverseOwnerDrawAsync(row.Id, pin, ct);
                    return true;
                }, true);
            if (!result.Completed) return;
            ApplySession(await Ctx.Api.GetCurrentCashSessionAsync(ct));
            // The owner report is reloaded so the row shows as reversed and the totals change.
            await LoadOwnerReportCoreAsync(ct);
        });
    }

    /// <summary>
    /// When ReportMonth holds the first of a month, adding a month and subtracting a day gives that
    /// month's last day.
    /// </summary>
    private DateOnly ReportTo => ReportMonth.AddMonths(1).AddDays(-1);

    [RelayCommand]
    private async Task OpenWithdrawalReportAsync()
    {
        // The panel flag is set before loading so the panel is visible while the data arrives.
        IsWithdrawalReportOpen = true;
        await LoadWithdrawalReportAsync();
    }

    [RelayCommand]
    private Task OpenOwnerReportAsync() => RunAsync(async ct =>
    {
        IsOwnerReportOpen = true;
        // Accounts and registers are loaded first because they populate the filter choices used by
        // the report query.
        await LoadOwnerAccountsAsync(ct);
        ReportRegisters.Clear();
        foreach (var r in await Ctx.Api.GetCashRegistersAsync(ct)) ReportRegisters.Add(r);
        await LoadOwnerReportCoreAsync(ct);
    });

    [RelayCommand]
    private void CloseCashOpsReport() { IsWithdrawalReportOpen = false; IsOwnerReportOpen = false; }

    [RelayCommand]
    private Task PreviousReportMonthAsync()
    {
        ReportMonth = ReportMonth.AddMonths(-1);
        // Stepping the month clears any custom date range so the new month decides the period.
        ReportFromDate = ReportToDate = null;
        return ReloadReportAsync();
    }

    [RelayCommand]
    private Task NextReportMonthAsync()
    {
        ReportMonth = ReportMonth.AddMonths(1);
        ReportFromDate = ReportToDate = null;
        return ReloadReportAsync();
    }

    [RelayCommand]
    private Task ReloadReportAsync()
    {
        // The owner report takes precedence when its flag is set.
        return IsOwnerReportOpen ? RunAsync(LoadOwnerReportCoreAsync) : LoadWithdrawalReportAsync();
    }

    [RelayCommand]
    private void ClearReportFilters()
    {
        ReportAccount = null;
        ReportRegister = null;
        ReportPerson = null;
        ReportState = "Tümü";
        ReportCategory = "Tümü";
        ReportFromDate = ReportToDate = null;
        // The reload is started without being awaited.
        _ = ReloadReportAsync();
    }

    private Task LoadWithdrawalReportAsync() => RunAsync(async ct =>
    {
        // Any state other than "Açık" or "Kapalı", including "Tümü", sends null, meaning no state
        // filter.
        var state = ReportState == "Açık" ? CashWithdrawalState.Open
                  : ReportState == "Kapalı" ? CashWithdrawalState.Closed
                  : (CashWithdrawalState?)null;
        // The custom start date wins; otherwise the period starts at ReportMonth.
        var from = ReportFromDate is { } f ? DateOnly.FromDateTime(f) : ReportMonth;
        // With neither custom date set, the period ends at the end of the month. With only a start
        // date, it ends today. An explicit end date always wins.
        var to = ReportToDate is { } t ? DateOnly.FromDateTime(t)
               : (ReportFromDate is null ? ReportTo : DateOnly.FromDateTime(DateTime.Today));
        var category = ReportCategory == "Tümü" ? null : ReportCategory;
        WithdrawalReport = await Ctx.Api.GetCashWithdrawalReportAsync(
            from, to, ReportPerson, state, ct, category);
        WithdrawalRows.Clear();
        foreach (var row in WithdrawalReport.Rows) WithdrawalRows.Add(row);
    });

    private async Task LoadOwnerReportCoreAsync(CancellationToken ct)
    {
        // The owner report ignores the custom dates and always covers the whole of ReportMonth,
        // filtered by register and account.
        OwnerReport = await Ctx.Api.GetOwnerDrawReportAsync(ReportMonth, ReportTo,
            ReportRegister?.Id, ReportAccount?.Id, ct);
        OwnerRows.Clear();
        foreach (var row in OwnerReport.Rows) OwnerRows.Add(row);
    }

    // Rapor tablosunu düz bir matrise çeviriyoruz: CSV ve PDF aynı başlık/sütun
    // listesini paylaşsın, biri eklendiğinde teki unutulmasın diye.
    private (string title, string[] headers, List<string[]> rows, string? footer) CurrentReportTable()
    {
        // The choice follows the open panel, and the footer carries that report's summary line.
        if (IsOwnerReportOpen)
        {
            return ("Patron raporu",
                ["Tarih", "Kasa", "Çeken", "Onaylayan", "Hesap", "Tutar", "Durum", "Not"],
                OwnerRows.Select(r => new[]
                {
                    r.BusinessDate.ToString("dd.MM.yyyy", Money.Turkish), r.RegisterName, r.DrawnByName,
                    r.ApprovedByName, r.AccountName, Money.Format(r.Amount),
                    r.IsReversed ? "Düzeltildi" : "", r.Note ?? ""
                }).ToList(), OwnerSummaryText);
        }
        // Spent is left blank for withdrawals that have no spent amount yet.
        return ("Harcama parası raporu",
            ["Tarih", "Giren", "Alan", "Sebep", "Çekilen", "Harcanan", "Dönen", "Durum", "Onaylayan", "Fiş"],
            WithdrawalRows.Select(r => new[]
            {
                r.BusinessDate.ToString("dd.MM.yyyy", Money.Turkish), r.EnteredByName, r.ReceivedByName,
                r.Category, Money.Format(r.Withdrawn), r.Spent is { } s ? Money.Format(s) : "",
                Money.Format(r.Returned), r.State == CashWithdrawalState.Open ? "Açık" : "Kapalı",
                r.ApprovedByName ?? "", r.ReceiptFile ?? ""
            }).ToList(), WithdrawalSummaryText);
    }

    // noktalı virgül ayraçlı + UTF-8 BOM — virgülle açınca Excel her şeyi tek sütuna
    // yığıyor. BOM yoksa Türkçe harfler bozuluyor.
    [RelayCommand]
    private async Task ExportReportCsvAsync()
    {
        // The summary footer is dropped; the CSV holds only headers and rows.
        var (title, headers, rows, _) = CurrentReportTable();
        var path = await Ctx.Dialogs.PickSaveFileAsync(
            $"{title} {ReportMonth:yyyy-MM}.csv", "CSV — Excel, noktalı virgül ayraçlı (*.csv)|*.csv");
        if (string.IsNullOrWhiteSpace(path)) return;
        var sb = new StringBuilder();
        // Headers and cells pass through the same CsvField step before being joined with
        // semicolons.
        sb.AppendLine(string.Join(';', headers.Select(CsvField)));
        foreach (var row in rows) sb.AppendLine(string.Join(';', row.Select(CsvField)));
        // UTF8Encoding(true) writes the byte order mark that the comment above relies on.
        await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
    }

    [RelayCommand]
    private async Task PrintReportAsync()
    {
        var (title, headers, rows, footer) = CurrentReportTable();
        var path = await Ctx.Dialogs.PickSaveFileAsync($"{title} {ReportMonth:yyyy-MM}.pdf", "PDF (*.pdf)|*.pdf");
        if (string.IsNullOrWhiteSpace(path)) return;
        var branding = new PdfBranding("Pelrito", null);
        // The month text always comes first, followed by the summary when one exists.
        IReadOnlyList<string> subtitle = footer is not null ? [ReportMonthText, footer] : [ReportMonthText];
        var builder = new PdfReportBuilder(branding, title, subtitle, DateTimeOffset.Now, true, "Pelrito Kasa");
        // Every column gets weight 1 and left alignment, so columns share the width equally.
        builder.Table(headers.Select(h => new PdfColumn(h, 1, PdfAlign.Left)).ToList(), rows, null, 17);
        await File.WriteAllBytesAsync(path, builder.Build());
        // UseShellExecute opens the saved PDF in the system's default viewer.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

}
