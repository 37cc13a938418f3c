/*
 * View model for the owner-app admin screen. It loads the link status and the linked owners from
 * the API, creates a one-time link code with a live countdown, resends rejected day closes and
 * removes owner links. All API work runs through the base Run wrapper. Code creation and removal
 * also pass through Ctx.Approvals with ManageSettings and a PIN. Two background loops share
 * Status, Message and the code fields with the commands: a countdown per code and a polling resend
 * watch. Starting a new code or a new resend cancels the earlier loop of that kind.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Patron Uygulaması köprüsü: işletmenin verilerini patronun mobil uygulamasında görmesini
/// sağlayan bağlantı. Bu ekran bağlama kodu üretir, bağlı patronları listeler/kaldırır ve
/// gönderim durumunu (kuyruk, reddedilen gün sonları) gösterir.
/// </summary>
[SuppressMessage("Maintainability", "CA1506")]
public sealed partial class OwnerAppAdminSection : AdminSection
{
    /// <summary>
    /// A fixed culture keeps every date on this screen in dd.MM.yyyy form, whatever culture the
    /// machine uses.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Token source of the running countdown. It is cancelled before it is replaced, so only the
    /// newest code's loop writes CodeRemainingText.
    /// </summary>
    private System.Threading.CancellationTokenSource? _countdown;
    /// <summary>
    /// Token source of the resend watch. It is created with ResendPollLimit as its timeout, so the
    /// watch cancels itself once that limit passes.
    /// </summary>
    private System.Threading.CancellationTokenSource? _resendWatch;

    /// <summary>
    /// Setting Status raises change notifications for every text derived from it. The load, resend
    /// and watch paths all assign it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusKind), nameof(LastSnapshotText), nameof(LastErrorText), nameof(QueueText), nameof(HasRejected), nameof(RejectedText))]
    private OwnerLinkStatusDto? _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCode), nameof(CodeText))]
    private OwnerLinkCodeDto? _code;

    [ObservableProperty]
    private string? _codeRemainingText;

    /// <summary>
    /// UpdateRemaining sets this to true once no time is left, and that stops the countdown loop;
    /// StartCountdown resets it for each new code.
    /// </summary>
    [ObservableProperty]
    private bool _codeExpired;

    /// <summary>
    /// Gün sonu yeniden gönderildikten sonra durumun bulutta işlenmesinin nasıl izleneceği:
    /// 10 sn'de bir, en çok 30 dk.
    /// </summary>
    internal TimeSpan ResendPollInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Read only when a watch starts, so changing it later does not shorten or extend a watch
    /// already running.
    /// </summary>
    internal TimeSpan ResendPollLimit { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// "Yeniden gönder"den sonra kuyruktaki günlerin bulutta işlenmesini izleyen görev
    /// (izleme yoksa tamamlanmış bir görev).
    /// </summary>
    internal Task ResendWatchTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// LoadOwnersAsync rebuilds this list wholesale. Collection changes do not notify HasOwners, so
    /// that method raises it itself.
    /// </summary>
    public ObservableCollection<OwnerLinkRow> Owners { get; } = new();

    /// <summary>Menü kilidi: lisansta Patron Uygulaması modülü yoksa kilitli.</summary>
    public override bool MenuLocked => License?.HasModule(LicensedModule.OwnerApp) == false;

    /// <summary>
    /// The run delegate goes to the base class. The commands treat the bool that Run returns as
    /// success of the wrapped work.
    /// </summary>
    public OwnerAppAdminSection(
        PageContext ctx,
        Func<Func<System.Threading.CancellationToken, Task>, Task<bool>> run)
        : base("Patron Uygulaması", "\uE8EA", ctx, run)
    {
    }

    public bool HasCode => Code is not null;
    public string CodeText => Code?.FormattedCode ?? string.Empty;
    public bool HasOwners => Owners.Count > 0;

    public string StatusText
    {
        get
        {
            // The checks run in priority order. With Enabled set, rejected days win over
            // LastError, so a link that has both shows the rejected count. Once disabled,
            // ModuleEnabled picks between "closed" (with the reason if any) and the licence
            // message.
            var s = Status;
            if (s is null)
            {
                return "Durum alınamadı.";
            }

            if (s is { Enabled: true, RejectedDays.Count: > 0 })
            {
                return $"Bağlı, {s.RejectedDays.Count} gün sonu Patron'a gönderilemedi (kasadaki kayıt tam)";
            }

            if (s is { Enabled: true, LastError: not null })
            {
                return "Bağlı, son gönderimde hata var";
            }

            if (s.Enabled)
            {
                return "Bağlı — veriler patron uygulamasına gidiyor";
            }

            if (s.ModuleEnabled)
            {
                return s.DisabledReason is { } reason ? "Kapalı: " + reason : "Kapalı";
            }

            return "Patron Uygulaması modülü lisansta yok: patron bağlanabilir ama veri gönderilmez (Yönetim → Modüller)";
        }
    }

    /// <summary>
    /// Durum rozetinin türü: "Error" — durum alınamadı, "Warning" — reddedilen gün sonu, son
    /// gönderimde hata ya da modül lisansta yok, "Success" — bağlı, "Neutral" — kapalı.
    /// </summary>
    public string StatusKind
    {
        get
        {
            // Follows the same order as StatusText. A disabled link with the module licensed is
            // Neutral, and one without the module is Warning.
            if (Status is not { } s)
            {
                return "Error";
            }

            if (s is { Enabled: true, RejectedDays.Count: > 0 })
            {
                return "Warning";
            }

            if (s is { Enabled: true, LastError: not null })
            {
                return "Warning";
            }

            if (s.Enabled)
            {
                return "Success";
            }

            if (!s.ModuleEnabled)
            {
                return "Warning";
            }

            return "Neutral";
        }
    }

    public string LastSnapshotText => Status?.LastSnapshotAt is { } at ? Ago(at) : "Henüz gönderilmedi";

    public string? LastErrorText => Status?.LastError;

    /// <summary>
    /// "Sıradaki gün sonu" özeti: bulutta henüz kabul edilmemiş gün sonları; yoksa son
    /// gönderilen gün sonunun tarihi.
    /// </summary>
    public string QueueText
    {
        get
        {
            // Unsent queued days win over the last sent date. With neither, the text is just
            // "Yok".
            if (Status?.DayCloseQueue is { Count: > 0 } queue)
            {
                return string.Join(", ", queue.Select(d => d.ToString("dd.MM.yyyy", Tr)));
            }

            if (Status?.LastDayCloseSentDate is { } last)
            {
                return "Yok (son gün sonu " + last.ToString("dd.MM.yyyy", Tr) + " gönderildi)";
            }

            return "Yok";
        }
    }

    public bool HasRejected => Status?.RejectedDays is { Count: > 0 };

    /// <summary>
    /// Bulutun reddettiği gün sonları — tarih ve HTTP kodu çiftleri olarak.
    /// </summary>
    public string RejectedText
    {
        get
        {
            if (Status?.RejectedDays is not { Count: > 0 } days)
            {
                return "Yok";
            }

            // Gives the count, then each rejected date with its HTTP status, joined by commas.
            return $"{days.Count} gün: " + string.Join(", ",
                days.Select(r => $"{r.Date.ToString("dd.MM.yyyy", Tr)} (HTTP {r.Status})"));
        }
    }

    private static string Ago(DateTimeOffset at)
    {
        // Under one minute the text reads "just now" plus the absolute time; a timestamp in the
        // future also lands here. Under an hour the minutes are truncated, so 59.9 minutes shows
        // 59. From one hour on, only the local absolute time is shown.
        var d = DateTimeOffset.Now - at;
        var abs = at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);
        if (d.TotalMinutes < 1)
        {
            return "az önce (" + abs + ")";
        }

        return d.TotalHours < 1 ? $"{(int)d.TotalMinutes} dk önce ({abs})" : abs;
    }

    protected override async Task LoadAsync(System.Threading.CancellationToken ct)
    {
        // Status comes first, then owners. A failure in either propagates to Run, and the owner
        // list is left unchanged.
        Status = await Ctx.Api.GetOwnerLinkStatusAsync(ct);
        await LoadOwnersAsync(ct);
    }

    private async Task LoadOwnersAsync(System.Threading.CancellationToken ct)
    {
        var owners = await Ctx.Api.GetOwnerLinksAsync(ct);
        // Rows are rebuilt from scratch, oldest link first by CreatedAt.
        Owners.Clear();
        foreach (var owner in owners.OrderBy(l => l.CreatedAt))
        {
            Owners.Add(new OwnerLinkRow(owner));
        }

        OnPropertyChanged(nameof(HasOwners));
    }

    [RelayCommand]
    private Task ReloadAsync() => Run(LoadAsync);

    /// <summary>
    /// Reddedilen gün sonlarını buluta yeniden gönderir; kuyrukta kalan gün varsa bulutta
    /// işlenene kadar durumu izler.
    /// </summary>
    [RelayCommand]
    private async Task ResendRejectedAsync()
    {
        // The distinct rejected dates are taken before the resend, so the new status can be
        // checked against exactly these days. An empty list ends the command with no API call.
        var days = Status?.RejectedDays?.Select(r => r.Date).Distinct().ToList() ?? [];
        if (days.Count == 0)
        {
            return;
        }

        // Önceki turdan kalan izleme varsa durdurulur.
        _resendWatch?.Cancel();

        // The lambda stores the resend response in Status, so the message and the queue check
        // below read the post-resend state. A false result leaves Message and the watch untouched.
        if (await Run(async ct => Status = await Ctx.Api.ResendOwnerDayClosesAsync(ct)))
        {
            Message = ResendMessage(days, Status);

            // Kuyruğa alınan günler için sonuç bulutta işlenince mesaj güncellenir.
            if (Queued(days, Status) > 0)
            {
                // The watch starts only if some of these days are still queued; otherwise the
                // message is already final.
                StartResendWatch(days);
            }
        }
    }

    /// <summary>Verilen günlerden kuyrukta (henüz işlenmemiş) olanların sayısı.</summary>
    private static int Queued(IReadOnlyList<DateOnly> days, OwnerLinkStatusDto? s)
        => days.Count(d => s is not null && s.DayCloseQueue.Contains(d));

    /// <summary>Yeniden gönderimin sonucunu anlatan mesaj.</summary>
    internal static string ResendMessage(IReadOnlyList<DateOnly> days, OwnerLinkStatusDto? s)
    {
        // Each day counts as rejected if it is still in RejectedDays, queued if it is in
        // DayCloseQueue, and sent otherwise. For example, 3 days with 1 rejected and 1 queued give
        // sent = 1 and the rejected-plus-sent message. Rejected wins over queued. With a null
        // status, every day counts as sent.
        var rejected = days.Count(d => s?.RejectedDays?.Any(r => r.Date == d) == true);
        var queued = Queued(days, s);
        var sent = days.Count - rejected - queued;
        if (rejected > 0)
        {
            return $"{rejected} gün sonu bulutta yine kabul edilmedi" +
                   (sent > 0 ? $"; {sent} gün sonu gönderildi." : ".");
        }

        if (queued > 0)
        {
            return "Kuyruğa alındı, bağlantı gelince gönderilecek.";
        }

        return days.Count == 1 ? "Gün sonu Patron'a yeniden gönderildi." : $"{days.Count} gün sonu Patron'a yeniden gönderildi.";
    }

    private void StartResendWatch(IReadOnlyList<DateOnly> days)
    {
        // ResendWatchTask exposes the loop so it can be awaited; it finishes when the timeout or a
        // new resend cancels the token.
        var cts = _resendWatch = new System.Threading.CancellationTokenSource(ResendPollLimit);
        ResendWatchTask = WatchResendAsync(days, cts.Token);
    }

    private async Task WatchResendAsync(IReadOnlyList<DateOnly> days, System.Threading.CancellationToken ct)
    {
        // Each round waits first, then polls. Cancellation during the wait or the fetch ends the
        // loop quietly. API, HTTP and IO errors skip one round, and any other exception faults
        // ResendWatchTask.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(ResendPollInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            OwnerLinkStatusDto status;
            try
            {
                status = await Ctx.Api.GetOwnerLinkStatusAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or System.IO.IOException)
            {
                // Geçici hata: bir sonraki turda yeniden denenir.
                continue;
            }

            // Every successful poll refreshes Status. The final message is posted once none of the
            // watched days remain in the queue.
            Status = status;
            if (Queued(days, status) == 0)
            {
                Message = ResendMessage(days, status);
                break;
            }
        }
    }

    [RelayCommand]
    private async Task CreateCodeAsync()
    {
        // Stays null if Run fails or the approval does not complete, and then nothing below
        // changes.
        OwnerLinkCodeDto? code = null;
        await Run(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(
                Permission.ManageSettings,
                "Patron Uygulaması bağlama kodu",
                pin => Ctx.Api.CreateOwnerLinkCodeAsync(pin, ct));

            if (result.Completed)
            {
                code = result.Value;
            }
        });

        if (code is null)
        {
            return;
        }

        Code = code;
        Message = "Bağlama kodu üretildi (" + code.BusinessName + ").";
        StartCountdown(code.ExpiresAt);
    }

    private void StartCountdown(DateTimeOffset expiresAt)
    {
        // Cancels the countdown of any earlier code, so its loop cannot overwrite the new text or
        // expiry flag.
        _countdown?.Cancel();
        var cts = _countdown = new System.Threading.CancellationTokenSource();
        CodeExpired = false;
        // Not awaited; the loop runs until expiry or until the next code cancels it.
        _ = CountdownAsync(expiresAt, cts.Token);
    }

    private async Task CountdownAsync(DateTimeOffset expiresAt, System.Threading.CancellationToken ct)
    {
        // The first update is immediate, then one follows each second, so the text appears at
        // once.
        while (!ct.IsCancellationRequested)
        {
            UpdateRemaining(expiresAt, DateTimeOffset.Now);
            if (CodeExpired)
            {
                return;
            }

            try
            {
                await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Test edilebilir sayaç biçimi: "mm:ss" geri sayım ya da süre biten mesaj.</summary>
    internal void UpdateRemaining(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // Minutes come from TotalMinutes, so they can pass 59. For example, 90 seconds left gives
        // "01:30". Zero or less marks the code expired.
        var left = expiresAt - now;
        if (left <= TimeSpan.Zero)
        {
            CodeExpired = true;
            CodeRemainingText = "Kodun süresi doldu; yeni kod üretin.";
            return;
        }

        CodeRemainingText = $"{(int)left.TotalMinutes:00}:{left.Seconds:00} içinde geçerliliğini yitirir · tek kullanımlık";
    }

    [RelayCommand]
    private async Task RemoveAsync(OwnerLinkRow? row)
    {
        if (row is null)
        {
            return;
        }

        // A row that cannot be removed shows its hint without any dialog or API call.
        if (!row.CanRemove)
        {
            Message = row.RemoveHint;
            return;
        }

        if (!await Ctx.Dialogs.ConfirmAsync(
                "Bağlantıyı kaldır",
                row.Name + " (" + row.Email + ") bu işletmenin verilerini artık göremeyecek. Bağlantı kaldırılsın mı?",
                "Kaldır",
                "Vazgeç"))
        {
            return;
        }

        // Removal needs confirmation first, then approval. The list reloads inside the same Run
        // and token only when approval completed, and the success message follows only then.
        var removed = false;
        await Run(async ct =>
        {
            var result = await Ctx.Approvals.RunAsync(
                Permission.ManageSettings,
                "Patron bağlantısını kaldırma",
                async pin =>
                {
                    // The true value only gives the approval call a result; completion is read
                    // from result.Completed.
                    await Ctx.Api.RemoveOwnerLinkAsync(row.Dto.LinkId, pin, ct);
                    return true;
                });

            removed = result.Completed;
            if (removed)
            {
                await LoadOwnersAsync(ct);
            }
        });

        if (removed)
        {
            Message = row.Name + " bağlantısı kaldırıldı.";
        }
    }
}
