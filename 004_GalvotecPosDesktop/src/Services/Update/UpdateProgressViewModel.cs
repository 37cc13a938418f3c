/*
 * Drives a full-screen progress screen shown while the server updates. Signals from the server, or
 * the connection dropping, either arm the model (quiet polling for up to two hours) or open the
 * blocking screen directly. A single background loop, guarded by pollGate and pollCts, polls the
 * update status every PollInterval while blocking or every ArmedPollInterval while armed, and ends
 * itself once neither holds. TickAsync classifies each poll and hands it to Apply on the UI
 * thread. Apply opens the screen when an armed update starts, maps the reported step onto the five
 * step items, and finishes with success, failure or a forced re-login. The continue and
 * close-and-update commands then dismiss the screen, sign out, or hand over to the client update
 * notice.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.ViewModels;
using Microsoft.Extensions.Logging;
using Wpf = System.Windows;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// Sunucu güncellenirken gösterilen tam ekran ilerleme ve sonuç. Sunucu durumu yoklanır,
/// adımlar ve sonuç (<see cref="UpdateProgressPolicy"/> üzerinden) burada gösterilir.
/// Ekran sonuç belirlenene kadar bloke edicidir (<see cref="IsBlocking"/>).
/// </summary>
public sealed partial class UpdateProgressViewModel : ObservableObject
{
    /// <summary>Başarısız güncellemenin sonuç metni.</summary>
    public const string FailedText =
        "Güncelleme tamamlanamadı, önceki sürüme dönüldü. Çalışmaya devam edebilirsiniz.";

    /// <summary>
    /// Yeniden giriş gerektiren sonucun ayrı başlığı — genel "güncelleme tamamlandı" ekranıyla
    /// karıştırılmasın diye görünür ayrım.
    /// </summary>
    public const string ReloginTitle = "Sunucu güncellendi";

    /// <summary>Yeniden giriş gerektiren sonucun metni.</summary>
    public const string ReloginText = "Sunucu güncellendi, lütfen yeniden giriş yapın.";

    /// <summary>Sunucudan yanıt alınamayan durumun metni.</summary>
    public const string NoAnswerText =
        "Güncelleme durumu sunucudan alınamadı. Lütfen yeniden giriş yapın; sorun sürerse sunucu bilgisayarını kontrol edin.";

    public const string ReloginButton = "Giriş ekranına dön";

    /// <summary>Devam düğmesinin metni.</summary>
    public const string ContinueButton = "Devam et";

    public const string Subtitle =
        "Yaklaşık 1–2 dakika sürer; verileriniz korunuyor. Lütfen bilgisayarı kapatmayın.";

    private readonly IPosApi api;
    private readonly IUiDispatcher ui;
    private readonly ILogger<UpdateProgressViewModel> log;

    /// <summary>Zaman sağlayıcısı; testlerde enjekte edilir.</summary>
    private readonly TimeProvider clock;

    /// <summary>
    /// Non-null exactly while a polling loop runs; StartWorker sets it under pollGate and RunAsync
    /// clears it in its finally block, so a later call can start a new loop.
    /// </summary>
    private CancellationTokenSource? pollCts;
    /// <summary>
    /// When the screen was last reopened; Apply and the failed-poll path measure
    /// UpdateProgressPolicy.GiveUpAfter from here.
    /// </summary>
    private DateTimeOffset shownAt;
    /// <summary>
    /// Time of the first Unreachable observation in the current unbroken run of them; any other
    /// observation, or Show, resets it to null.
    /// </summary>
    private DateTimeOffset? unreachableSince;
    /// <summary>
    /// End of the armed window set by ArmFor, two hours ahead; Finish and ContinueAsync clear it.
    /// </summary>
    private DateTimeOffset? armedUntil;
    /// <summary>
    /// Last step passed to ShowStep, fed back into UpdateProgressPolicy.Evaluate on the next poll.
    /// </summary>
    private UpdateStep? lastStep;

    /// <summary>
    /// Optional; when null the close-and-update command does nothing and RefreshNoticeAsync returns
    /// at once.
    /// </summary>
    private readonly IUpdateNotice? notice;

    /// <summary>Bu makinenin çalışan sürümü.</summary>
    private readonly string localVersion;

    /// <summary>
    /// Resolved only in ContinueAsync when a re-login is needed; when null the screen just closes.
    /// </summary>
    private readonly Lazy<ISessionFlow>? flow;

    /// <summary>
    /// ShowStep marks these by comparing their UpdateStep values, not by their position in the
    /// list.
    /// </summary>
    private readonly ObservableCollection<UpdateStepItem> steps;

    /// <summary>Aynı anda tek yoklama döngüsü koşsun diye.</summary>
    private readonly object pollGate = new();

    /// <summary>
    /// Defaults are 2 s between polls while blocking and 5 s while only armed; RunAsync picks one
    /// on each iteration.
    /// </summary>
    private TimeSpan pollInterval = TimeSpan.FromSeconds(2);
    private TimeSpan armedPollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// When false, StartWorker starts no loop, so polls happen only through explicit TickAsync
    /// calls.
    /// </summary>
    private bool autoPoll = true;

    /// <summary>
    /// Exits with code 0; the null-conditional makes it a no-op when no WPF Application exists.
    /// </summary>
    private Action shutdown = () => Wpf.Application.Current?.Shutdown(0);
    /// <summary>
    /// The waits run one after another, so the last refresh comes about 5 s + 30 s + 90 s + 3 min =
    /// 5 min 5 s after success.
    /// </summary>
    private IReadOnlyList<TimeSpan> noticeRefreshDelays = [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(90), TimeSpan.FromMinutes(3)];

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private bool isIndeterminate = true;
    [ObservableProperty] private bool isFinished;
    [ObservableProperty] private bool isSucceeded;
    [ObservableProperty] private bool isFailed;
    [ObservableProperty] private bool needsLogin;
    /// <summary>
    /// Waiting text; Show and ContinueAsync restore it, and RequireLogin replaces it with
    /// ContinueButton.
    /// </summary>
    [ObservableProperty] private string continueText = "Demonun toparlanmasını bekle";
    [ObservableProperty] private string? version;
    [ObservableProperty] private string? notes;
    [ObservableProperty] private string title = UpdateProgressViewModel.TitleFor(null);
    [ObservableProperty] private string? resultText;
    [ObservableProperty] private bool clientOutdated;
    [ObservableProperty] private bool canCloseAndUpdate;

    public UpdateProgressViewModel(IPosApi api, IUiDispatcher ui, IUpdateProgressSignal signal,
        IConnectionMonitor connection, ILogger<UpdateProgressViewModel> log,
        TimeProvider? time = null, IUpdateNotice? notice = null, string? localVersion = null,
        Lazy<ISessionFlow>? flow = null)
    {
        this.flow = flow;
        this.api = api;
        this.ui = ui;
        this.log = log;
        this.clock = time ?? TimeProvider.System;
        this.notice = notice;
        // Shortened so that on success it can be compared with the server version through
        // UpdateReminderPolicy.IsNewer.
        this.localVersion = UpdateReminderPolicy.ShortVersion(localVersion ?? HelpViewModel.AppVersion);
        this.steps =
        [
            new UpdateStepItem(UpdateStep.Backup, "Eski sürüm yedekleniyor"),
            new UpdateStepItem(UpdateStep.Files, "Yeni sürüm uygulanıyor"),
            new UpdateStepItem(UpdateStep.Database, "Veritabanı güncelleniyor"),
            new UpdateStepItem(UpdateStep.Restart, "Servis yeniden başlatılıyor"),
            new UpdateStepItem(UpdateStep.Verify, "Doğrulanıyor"),
        ];

        // Both signal handlers go through ui.Post, so all state changes run on the UI thread; a
        // maintenance signal opens the screen directly, while an armed signal only starts quiet
        // polling.
        signal.Maintenance += v => this.ui.Post(() => this.Show(v, null));
        signal.Armed += (v, n) => this.ui.Post(() => this.ArmFor(v, n));

        connection.PropertyChanged += (_, e) =>
        {
            // Only State changes matter; going Offline while armed opens the screen with the
            // version and notes already known.
            if (e.PropertyName is not nameof(IConnectionMonitor.State)) return;
            if (connection.State != ConnectionState.Offline || !this.IsArmed) return;
            this.ui.Post(() => this.Show(this.Version, this.Notes));
        };
    }

    public ObservableCollection<UpdateStepItem> Steps => this.steps;

    /// <summary>Ekran bloke ederken yoklama aralığı; testte hızla geçmek için ayarlanabilir.</summary>
    public TimeSpan PollInterval
    {
        get => this.pollInterval;
        set => this.pollInterval = value;
    }

    /// <summary>Güncelleme beklenirken (ekran kapalıyken) yoklama aralığı.</summary>
    public TimeSpan ArmedPollInterval
    {
        get => this.armedPollInterval;
        set => this.armedPollInterval = value;
    }

    public bool AutoPoll
    {
        get => this.autoPoll;
        set => this.autoPoll = value;
    }

    /// <summary>Uygulamayı kapatır; testte değiştirilir (<c>Application.Current</c> testte yoktur).</summary>
    public Action Shutdown
    {
        get => this.shutdown;
        set => this.shutdown = value;
    }

    /// <summary>İstemci eski kaldığında güncelleme bildiriminin yeniden sorgulanmasından önceki gecikmeler.</summary>
    public IReadOnlyList<TimeSpan> NoticeRefreshDelays
    {
        get => this.noticeRefreshDelays;
        set => this.noticeRefreshDelays = value;
    }

    /// <summary>
    /// Bu istemcinin sunucudan eski kaldığı durumun metni; yeniden açma desteklenmiyorsa
    /// istemcilerin otomatik güncellendiği söylenmez.
    /// </summary>
    public static string ClientOutdatedText(string localVersion, bool packageReady, bool relaunch) =>
        $"Bu uygulamanın sürümü ({localVersion}) sunucudan eski: " +
        (packageReady
            ? "yeni sürüm hazır, " +
              (relaunch
                  ? "istemciler birkaç dakika içinde otomatik güncelleniyor."
                  : "\"Kapat ve güncelle\" ile uygulamayı kapatın ve yeniden açın.")
            : "sunucu güncelleme paketi henüz indirmedi, paket indirildiğinde istemci otomatik güncellenecek.");

    /// <summary>
    /// Runs only on a finished screen with the button enabled and a notice present. If TriggerNow
    /// reports nothing queued, the busy text replaces the result and the button is disabled instead
    /// of closing. Otherwise the relaunch starts when supported and the app shuts down.
    /// </summary>
    [RelayCommand]
    private void CloseAndUpdate()
    {
        if (!this.IsFinished || !this.CanCloseAndUpdate || this.notice is null) return;

        var queued = this.notice.TriggerNow();
        if (!queued)
        {
            this.ResultText = UpdateReminderPolicy.BusyText;
            this.CanCloseAndUpdate = false;
            return;
        }
        if (this.notice.CanRelaunch) this.notice.StartRelaunch();
        this.Shutdown();
    }

    /// <summary>
    /// Started without awaiting after a success that leaves this client outdated: waits each delay
    /// in turn, refreshes the notice, and stops as soon as the notice reports an update available.
    /// </summary>
    private async Task RefreshNoticeAsync()
    {
        if (this.notice is null) return;
        try
        {
            foreach (var delay in this.NoticeRefreshDelays)
            {
                await Task.Delay(delay, this.clock).ConfigureAwait(false);
                // Not tied to any token, so the loop runs until the list ends, the notice becomes
                // available, or a caught exception ends it.
                await this.notice.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                if (this.notice.IsAvailable) return;
            }
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException or InvalidOperationException)
        {
            // A failed refresh ends the remaining retries; the error is only logged at debug
            // level.
            this.log.LogDebug(e, "Update notice refresh failed");
        }
    }

    /// <summary>
    /// True only while a deadline exists and has not passed; ArmFor at time T keeps it true until T
    /// + 2 h unless Finish or ContinueAsync clears it first.
    /// </summary>
    public bool IsArmed => this.armedUntil is { } until && this.clock.GetUtcNow() < until;

    /// <summary>
    /// Derived property: every place that changes IsVisible or IsFinished raises its change
    /// notification by hand.
    /// </summary>
    public bool IsBlocking => this.IsVisible && !this.IsFinished;

    /// <summary>Güncelleme başlamadan önce bekleme durumuna geçer ve yoklamayı başlatır.</summary>
    public void ArmFor(string? version, string? notes)
    {
        // Re-arming extends the window but keeps any version and notes already known, unlike Show,
        // which overwrites them.
        this.armedUntil = this.clock.GetUtcNow().AddHours(2);
        if (!string.IsNullOrWhiteSpace(version) && this.Version is null) this.Version = version;
        if (!string.IsNullOrWhiteSpace(notes) && this.Notes is null) this.Notes = notes;
        this.StartWorker();
    }

    public void Show(string? version, string? notes)
    {
        // Non-blank values overwrite earlier ones; blank values keep what ArmFor or Apply
        // gathered.
        if (!string.IsNullOrWhiteSpace(version)) this.Version = version;
        if (!string.IsNullOrWhiteSpace(notes)) this.Notes = notes;

        // A repeat call while the screen is still blocking only refreshes the title and keeps the
        // step progress and timers.
        if (this.IsVisible && !this.IsFinished)
        {
            this.Title = TitleFor(this.Version);
            return;
        }

        this.Title = TitleFor(this.Version);
        // A first show, or a reopen after a finished run, resets timers, results and every step to
        // Pending before the screen becomes visible.
        this.shownAt = this.clock.GetUtcNow();
        this.unreachableSince = null;
        this.lastStep = null;
        this.IsSucceeded = this.IsFailed = this.NeedsLogin = false;
        this.IsFinished = false;
        this.ContinueText = "Demonun toparlanmasını bekle";
        this.CanCloseAndUpdate = this.ClientOutdated = false;
        this.ResultText = null;
        this.IsIndeterminate = true;
        foreach (var s in this.Steps) s.State = UpdateStepState.Pending;
        this.IsVisible = true;
        this.OnPropertyChanged(nameof(this.IsBlocking));

        this.log.LogInformation("UpdateProgressShown version={Version}", this.Version);
        // The screen now counts as blocking, so polling runs at PollInterval; a loop already
        // running from the armed phase is reused.
        this.StartWorker();
    }

    private static string TitleFor(string? version)
        => version is not null ? $"Sunucu {version} sürümüne güncelleniyor" : "Sunucu güncelleniyor";

    [RelayCommand]
    private async Task ContinueAsync()
    {
        // Ignored until a result exists, so the blocking screen cannot be dismissed early.
        if (!this.IsFinished) return;

        // Captured before NeedsLogin is cleared below.
        var relogin = this.NeedsLogin;

        this.IsVisible = false;
        this.IsFinished = false;
        this.OnPropertyChanged(nameof(this.IsBlocking));
        // Clears the armed window, version and notes, so a later ArmFor or Show starts from
        // nothing.
        this.armedUntil = null;
        this.Version = null;
        this.Notes = null;
        this.NeedsLogin = false;
        this.ContinueText = "Demonun toparlanmasını bekle";

        // Signs out only after a re-login result, and only when a session flow was supplied.
        if (!(relogin && this.flow != null)) return;
        await this.flow.Value.SignOutAsync(UpdateProgressViewModel.ReloginText);
    }

    private void StartWorker()
    {
        // At most one loop runs: a call made while pollCts is set returns, and the running loop
        // picks its interval anew on each iteration.
        if (!this.AutoPoll) return;
        lock (this.pollGate)
        {
            if (this.pollCts is not null) return;
            this.pollCts = new CancellationTokenSource();
            _ = this.RunAsync(this.pollCts.Token);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Blocking takes precedence over armed; when neither holds, the loop ends and the
                // finally block frees pollCts for the next StartWorker.
                var blocking = this.IsBlocking;
                var armed = !blocking && this.IsArmed;
                if (!blocking && !armed) return;

                // The delay comes before the poll, so a fresh Show waits one PollInterval before
                // asking the server.
                await Task.Delay(blocking ? this.PollInterval : this.ArmedPollInterval, this.clock, ct).ConfigureAwait(false);
                await this.TickAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally { lock (this.pollGate) this.pollCts = null; }
    }

    /// <summary>
    /// Tek seferlik yoklama; sonucu UI iş parçacığında <see cref="Apply"/> ile işler.
    /// İptal dışındaki yoklama hatalarını yutar.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        // Catch order matters: the maintenance-code filter runs first, so an ApiException carrying
        // that code counts as Maintenance whatever its HTTP status.
        UpdateObservation obs;
        UpdateStatusDto? status = null;
        try
        {
            status = await this.api.GetUpdateStatusAsync(ct).ConfigureAwait(false);
            obs = UpdateObservation.Status;
        }
        catch (ApiException e) when (e.Code == ApiException.UpdateMaintenanceCode)
        {
            obs = UpdateObservation.Maintenance;
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.ServiceUnavailable)
        {
            obs = UpdateObservation.Starting;
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException)
        {
            // Transport errors count as Unreachable; Apply tracks how long they last.
            obs = UpdateObservation.Unreachable;
        }
        catch (ApiException e) when (e.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // A 401 or 403 ends the screen with a re-login request instead of producing an
            // observation.
            this.log.LogInformation("UpdateSessionDead status={Status}", (int)e.Status);
            this.ui.Post(() => this.RequireLogin(UpdateProgressViewModel.ReloginText));
            return;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other error yields no observation; the user is sent to log in with the no-answer
            // text only after the screen has blocked longer than GiveUpAfter. Cancellation is not
            // caught here and reaches RunAsync.
            this.log.LogDebug(e, "Update progress poll failed; staying possessed until it resolves");
            this.ui.Post(() =>
            {
                if (this.IsBlocking && this.clock.GetUtcNow() - this.shownAt > UpdateProgressPolicy.GiveUpAfter)
                    this.RequireLogin(UpdateProgressViewModel.NoAnswerText);
            });
            return;
        }

        this.ui.Post(() => this.Apply(obs, status));
    }

    public void RequireLogin(string text)
    {
        // Has no effect unless a blocking screen is showing, so it never reopens a closed screen
        // or overrides a finished result.
        if (!this.IsVisible || this.IsFinished) return;

        this.Title = UpdateProgressViewModel.ReloginTitle;
        this.ResultText = text;
        this.NeedsLogin = true;
        this.ContinueText = UpdateProgressViewModel.ContinueButton;
        // Also counts as a failure; NeedsLogin tells ContinueAsync to sign out.
        this.IsFailed = true;
        this.Finish();
    }

    /// <summary>
    /// Bir yoklama gözlemini işler: bekleme durumunda güncelleme başladıysa ekranı açar,
    /// adımı günceller ve sonuç belirlendiyse ekranı bitirir.
    /// </summary>
    public void Apply(UpdateObservation obs, UpdateStatusDto? status)
    {
        var now = this.clock.GetUtcNow();
        // While hidden or finished, only an armed model reacts. It collects the pending version
        // and notes, and opens the screen only for a Maintenance or Unreachable observation or
        // when the status reports an ApplyPhase.
        if (!this.IsVisible || this.IsFinished)
        {
            if (!this.IsArmed) return;

            var pend = status?.Pending;
            if (pend is not null) { this.Version ??= pend.Version; this.Notes ??= pend.Notes; }
            if (obs is not (UpdateObservation.Maintenance or UpdateObservation.Unreachable) && status?.ApplyPhase is null)
                return;

            this.Show(status?.ApplyVersion ?? this.Version, this.Notes);
        }
        var pending = status?.Pending;
        // Notes of the pending update are taken only when none are known and the pending version
        // matches the shown one, or no version is known yet.
        if (pending is not null && string.IsNullOrWhiteSpace(this.Notes) &&
            (this.Version is null || UpdateProgressPolicy.Compare(pending.Version, this.Version) == 0))
            this.Notes = pending.Notes;

        // The server-reported apply version fills in a missing version and retitles the screen.
        if (status?.ApplyVersion is { Length: > 0 } apply && this.Version is null) { this.Version = apply; this.Title = TitleFor(apply); }

        // Unreachable time accumulates across consecutive Unreachable polls: first at 10 s and
        // next at 12 s gives Evaluate 2 s, while any other observation gives zero.
        this.unreachableSince = obs == UpdateObservation.Unreachable ? this.unreachableSince ?? now : null;
        var (step, verdict) = UpdateProgressPolicy.Evaluate(obs, status, this.Version, this.lastStep, now - (this.unreachableSince ?? now));

        // A run that still has no clear verdict after GiveUpAfter since Show is declared failed.
        if (verdict is UpdateVerdict.Unknown or UpdateVerdict.Indeterminate && now - this.shownAt > UpdateProgressPolicy.GiveUpAfter)
            verdict = UpdateVerdict.Failed;

        this.ShowStep(step);

        switch (verdict)
        {
            case UpdateVerdict.Succeeded:
                foreach (var it in this.Steps) it.State = UpdateStepState.Done;
                // ClientOutdated is true when the server version, or failing that the shown
                // version, is newer than this client's.
                var compare = UpdateReminderPolicy.ShortVersion(status?.ServerVersion ?? this.Version);
                this.ClientOutdated = UpdateReminderPolicy.IsNewer(compare, this.localVersion);
                // Close-and-update is offered only when a client version newer than this build is
                // known: the terminal target version, or else a downloaded pending update for the
                // POS client component.
                var relaunch = this.ClientOutdated && status is not null &&
                    UpdateReminderPolicy.IsNewer(status.TerminalTargetVersion ??
                        (status.Pending is { Downloaded: true, Component: UpdateStatusDto.PosClientComponent } p ? p.Version : null), this.localVersion);
                this.CanCloseAndUpdate = relaunch && this.notice is not null;
                this.Title = this.ClientOutdated ? "İstemciler güncelleniyor: " + compare : "Tüm istemciler güncellendi: " + compare;
                this.ResultText = this.ClientOutdated ? UpdateProgressViewModel.ClientOutdatedText(this.localVersion, this.CanCloseAndUpdate, this.notice?.CanRelaunch ?? false) : null;
                this.IsSucceeded = true;
                this.Finish();
                // Not awaited, so the result shows at once while the notice refreshes in the
                // background.
                if (this.ClientOutdated) _ = this.RefreshNoticeAsync();
                this.log.LogInformation("UpdateProgressFinished version={Version} local={Local}", compare, this.localVersion);
                break;

            case UpdateVerdict.Failed:
                this.Title = "Güncelleme başarısız";
                this.ResultText = UpdateProgressViewModel.FailedText;
                this.IsFailed = true;
                this.Finish();
                this.log.LogWarning("UpdateProgressFailed version={Version}", this.Version);
                break;
        }
    }

    private void Finish()
    {
        this.IsFinished = true;
        this.IsIndeterminate = false;
        // Because the screen is now neither blocking nor armed, RunAsync stops on its next check.
        this.armedUntil = null;       // bekleme durumu biter, bkz. IsArmed
        this.OnPropertyChanged(nameof(this.IsBlocking));
    }

    private void ShowStep(UpdateStep? step)
    {
        // Items with a lower UpdateStep value than the current step become Done, the matching one
        // Active and the rest Pending; a null step leaves all Pending and the bar indeterminate.
        this.lastStep = step;
        this.IsIndeterminate = step is null;
        foreach (var it in this.Steps) it.State = step is null ? UpdateStepState.Pending
            : it.Step < step ? UpdateStepState.Done : it.Step == step ? UpdateStepState.Active : UpdateStepState.Pending;
    }
}
