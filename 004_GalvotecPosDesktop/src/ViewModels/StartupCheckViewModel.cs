/*
 * Runs the check screen shown before login. It works out which server address to use, probes that
 * server while a cloud probe runs alongside, and shows each result as one of four ConnectionStep
 * rows plus a Stage. When the checks pass it navigates on to login, device registration, first
 * setup or the connect-to-main screen; otherwise it stays on an error screen that offers retry,
 * start-service or repair actions. Every run goes through RunChecksAsync, which cancels the
 * previous run and then resolves the address, checks the server, polls while the server is coming
 * up, fills the rows, and may hand off to a startup update that shuts the program down. State
 * shared across runs lives in the settings store (ServerUrl, CertificateSha256), the device
 * credential store, _runCts and _lastLocalReach. The static timing properties let tests run the
 * whole flow without real waits.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.Services.Startup;
using Galvotec.Pos.Contracts.Http;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Contracts.SystemInfo;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Girişten önce bağlantı durumunu tek ekranda gösterir:
/// yerel sunucu → veritabanı → lisans → internet denetimi, müşteri dilinde satırlarla.
/// Hazır olunca girişe, cihaz kaydına ya da kuruluma kendiliğinden geçer.
/// Testlerde <c>StepDelay = TimeSpan.Zero</c> ve sahte <c>IStartupProbe</c> ile akış
/// beklemeden adım adım doğrulanır.
/// </summary>
public sealed partial class StartupCheckViewModel : PageViewModel
{
    /// <summary>Satırlar arası görsel bekleme (test'te 0).</summary>
    public static TimeSpan StepDelay { get; set; } = TimeSpan.FromMilliseconds(70);

    /// <summary>Hazır durumunda sayfa geçişinden önceki kısa bekleme (test'te 0).</summary>
    public static TimeSpan ReadyDwell { get; set; } = TimeSpan.FromMilliseconds(300);

    /// <summary>İnternet satırı için beklenecek üst sınır; aşılırsa denetim arka planda sürer.</summary>
    public static TimeSpan CloudWait { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Sunucu "hazırlanıyor" iken denemeler arası bekleme.</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Sunucu bu süre içinde hazır olmazsa "hazırlanıyor" ekranı hata
    /// ekranına döner (test'te küçük verilir).</summary>
    public static TimeSpan StartingTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>Bilgisayar açıldıktan sonra bu süre içinde durmuş görünen sunucu, Windows'un
    /// gecikmeli başlatması beklenerek "hazırlanıyor" sayılır ve "Sunucuyu başlat" seçeneği gösterilir.</summary>
    public static TimeSpan BootGrace { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Açılış güncellemesi başladıktan sonra program kapanmadan önceki bekleme.</summary>
    public static TimeSpan UpdateDwell { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Called through Ctx.Ui.Post once a startup update has started. It is settable so a test can
    /// observe the shutdown without ending the process.
    /// </summary>
    public Action Shutdown { get; set; } = () => App.Current?.Shutdown(0);

    /// <summary>Açılış güncellemesi denendiyse başlayıp başlamadığı.</summary>
    public bool? StartupUpdateStarted { get; private set; }

    /// <summary>
    /// Selects which panel is visible. Setting it raises change notifications for all four Is*
    /// flags, so those flags need no notifications of their own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecking), nameof(IsStarting), nameof(IsUnreachable), nameof(IsUpdating))]
    private StartupStage _stage;
    /// <summary>
    /// Progress value for the update panel. TryStartupUpdateAsync moves it through 5, then +8 per
    /// progress report capped at 45, then 50, at least 60, 75 and 90.
    /// </summary>
    [ObservableProperty] private double _updatePercent;
    /// <summary>
    /// Result line from the previous startup update (read once by ReadUpdateOutcome) or a note from
    /// a skipped or deferred phase. ResetSteps does not clear it.
    /// </summary>
    [ObservableProperty] private string? _updateResult;

    /// <summary>true ise bu bilgisayar kendi yerel sunucusunu çalıştırıyor (ana kasa).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Intro), nameof(CanChangeAddress))]
    private bool _isMain = true;
    /// <summary>
    /// User-facing explanation on the starting and unreachable screens. ResetSteps clears it at the
    /// start of every run.
    /// </summary>
    [ObservableProperty] private string? _reason;
    /// <summary>
    /// Feedback from StartServiceAsync and the only message ResetSteps leaves alone. It is cleared
    /// on retry and on a successful start.
    /// </summary>
    [ObservableProperty] private string? _actionMessage;
    /// <summary>
    /// While the server is starting this holds the raw check.Technical. On the error screen it
    /// holds the multi-line text from BuildTechnical.
    /// </summary>
    [ObservableProperty] private string? _technical;
    [ObservableProperty] private bool _showTechnical;
    [ObservableProperty] private bool _canStartService;
    [ObservableProperty] private bool _canRepair;
    /// <summary>
    /// Whole seconds spent waiting in HandleNotReadyAsync. StartingPercent measures the same wait
    /// against StartingTimeout.
    /// </summary>
    [ObservableProperty] private int _startingSeconds;
    [ObservableProperty] private double _startingPercent;
    [ObservableProperty] private string? _startingText;

    private readonly ISettingsStore _settings;
    private readonly IDeviceCredentialStore _device;
    private readonly IStartupProbe _probe;
    /// <summary>
    /// When null there is no local service control: the start button is never offered and no
    /// service-state queries are made.
    /// </summary>
    private readonly IServerServiceControl? _service;
    private readonly ILicenseState? _license;
    private readonly IShellLauncher? _launcher;
    private readonly ILicenseNavigator? _licenseNav;
    private readonly ILogger? _log;
    /// <summary>
    /// Demo mode skips address resolution, the cloud probe, pin repair and the startup update, and
    /// always treats this computer as the main register.
    /// </summary>
    private readonly bool _demo;
    private readonly IStartupUpdateGate? _startupUpdate;
    /// <summary>
    /// Makes sure the update outcome is read at most once per instance, even if the page is
    /// navigated to again.
    /// </summary>
    private bool _outcomeRead;
    /// <summary>
    /// Token source of the current run. Each new run cancels the previous one, so only the latest
    /// run keeps updating the rows.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Reach from the last RepairLocalAsync pairing attempt, recorded even when pairing failed.
    /// CheckAsync reads it to replace a certificate mismatch with a more specific state.
    /// </summary>
    private ServerReach _lastLocalReach;

    /// <summary>
    /// Every optional dependency defaults to null and is null-checked at its point of use, so the
    /// page still works with only the settings, device store and probe.
    /// </summary>
    public StartupCheckViewModel(PageContext ctx, ISettingsStore settings, IDeviceCredentialStore device,
        IStartupProbe probe, StartupOptions options,
        IServerServiceControl? service = null, ILicenseState? license = null,
        IShellLauncher? launcher = null, ILicenseNavigator? licenseNav = null,
        ILogger<StartupCheckViewModel>? log = null, IStartupUpdateGate? startupUpdate = null)
        : base(ctx)
    {
        _startupUpdate = startupUpdate;
        _settings = settings;
        _device = device;
        _probe = probe;
        _service = service;
        _license = license;
        _launcher = launcher;
        _licenseNav = licenseNav;
        _log = log;
        _demo = options.Demo;

        // The four rows are created once and reused by every run; runs only change their status
        // and detail text. The order in Steps is the order shown on screen.
        ServerStep = new ConnectionStep("Yerel sunucu");
        DatabaseStep = new ConnectionStep("Veritabanı");
        LicenseStep = new ConnectionStep("Lisans durumu");
        CloudStep = new ConnectionStep("İnternet / Lokmo bulutu");
        Steps = new ObservableCollection<ConnectionStep> { ServerStep, DatabaseStep, LicenseStep, CloudStep };
    }

    public override string Title => "Sunucu bağlantısı";

    /// <summary>Açılış güncellemesi sırasında gösterilen adımlar.</summary>
    public ObservableCollection<string> UpdateLines { get; } = new();

    /// <summary>
    /// Ready counts as checking so the filled rows stay visible during ReadyDwell, before
    /// navigation happens.
    /// </summary>
    public bool IsChecking => Stage is StartupStage.Checking or StartupStage.Ready;
    public bool IsStarting => Stage == StartupStage.Starting;
    public bool IsUnreachable => Stage == StartupStage.Unreachable;
    public bool IsUpdating => Stage == StartupStage.Updating;

    public string Intro => IsMain
        ? "Lokmo bu bilgisayardaki yerel sunucuyu denetliyor. İnternet gerekmez."
        : "Lokmo aynı ağdaki ana kasaya bağlanıyor. İnternet gerekmez; ana kasa açık ve aynı ağda olmalı.";

    public bool CanChangeAddress => !IsMain;

    public string TechnicalToggleText => ShowTechnical ? "Teknik ayrıntıyı gizle" : "Teknik ayrıntı";

    public ObservableCollection<ConnectionStep> Steps { get; }
    public ConnectionStep ServerStep { get; }
    public ConnectionStep DatabaseStep { get; }
    public ConnectionStep LicenseStep { get; }
    public ConnectionStep CloudStep { get; }

    /// <summary>Denetim sonunda gidilecek sayfa.</summary>
    public StartupRoute? Route { get; private set; }

    /// <summary>Son başlatılan denetim akışı; testler sayfa geçişini bununla bekler.</summary>
    public Task Completion { get; private set; }

    /// <summary>
    /// When this computer connects to another register instead of its own server, the server row is
    /// retitled to match.
    /// </summary>
    partial void OnIsMainChanged(bool value) => ServerStep.Title = value ? "Yerel sunucu" : "Ana kasa";

    /// <summary>
    /// TechnicalToggleText is computed, so its change notification has to be raised by hand
    /// whenever ShowTechnical changes.
    /// </summary>
    partial void OnShowTechnicalChanged(bool value) => OnPropertyChanged(nameof(TechnicalToggleText));

    /// <summary>Sayfa açılınca güncelleme sonucunu okur ve denetimi başlatır.</summary>
    public override Task OnNavigatedToAsync()
    {
        // The outcome is read before the run starts so the update message is already set. The run
        // is stored in Completion rather than returned, which keeps navigation from waiting on it.
        ReadUpdateOutcome();
        Completion = RunChecksAsync();
        return Task.CompletedTask;
    }

    /// <summary>Sayfadan çıkışta süren denetimi hemen durdurur.</summary>
    public override void OnNavigatedFrom()
    {
        // Cancelling here stops the run at its next awaited delay or probe, and RunChecksAsync
        // swallows the resulting cancellation.
        _runCts?.Cancel();
        base.OnNavigatedFrom();
    }

    /// <summary>Denetimi baştan yeniden çalıştırır.</summary>
    [RelayCommand] private Task RetryAsync()
    {
        // The previous run does not need cancelling here, because RunChecksAsync cancels it
        // itself.
        ActionMessage = null;
        Completion = RunChecksAsync();
        return Completion;
    }

    [RelayCommand] private void ToggleTechnical() => ShowTechnical = !ShowTechnical;

    /// <summary>Sunucu ayarları ekranına geçer.</summary>
    [RelayCommand] private Task ChangeAddressAsync() => Ctx.Navigator.ToSetupAsync();

    /// <summary>
    /// Repair opens the same setup screen as changing the address, where the register can be paired
    /// again.
    /// </summary>
    [RelayCommand] private Task RepairAsync() => Ctx.Navigator.ToSetupAsync();

    [RelayCommand] private void OpenSupport() => _launcher?.Open("https://wa.me/905550000000");

    [RelayCommand]
    private async Task StartServiceAsync()
    {
        if (_service is null) return;
        ActionMessage = "Lokmo sunucusu başlatılıyor…";
        // The request uses PageToken, not the run token, so a retry does not cut it short; only
        // leaving the page does.
        switch (await _service.StartAsync(PageToken))
        {
            case ServiceStartResult.Started:
                ActionMessage = null;
                // afterServiceStart makes a first refused or timed-out answer count as starting,
                // since the service was only just launched.
                Completion = RunChecksAsync(afterServiceStart: true);
                await Completion;
                break;
            case ServiceStartResult.Denied:
                ActionMessage = "Yönetici onayı verilmedi; sunucu başlatılmadı. Bilgisayarın yönetici hesabıyla yeniden deneyin ya da bilgisayarı yeniden başlatın.";
                break;
            // Rewrites the reason and hides the start button in place, without re-running the
            // checks.
            case ServiceStartResult.NotInstalled:
                ActionMessage = null;
                Reason = "Bu bilgisayarda Lokmo sunucusu bulunamadı. Kurulumu yeniden çalıştırın ya da destek isteyin.";
                CanStartService = false;
                break;
            // Every other start result, including unknown ones, gets the generic failure message.
            default:
                ActionMessage = "Sunucu başlatılamadı. Bilgisayarı yeniden başlatmayı deneyin; düzelmezse destek ekibimize ulaşın.";
                break;
        }
    }

    /// <summary>F5 her ekranda, Enter yalnızca "ulaşılamadı" ekranında denetimi yeniler.</summary>
    public override bool HandleShortcut(Key key, ModifierKeys modifiers)
    {
        // Any modifier key disables both shortcuts. Enter only retries on the error screen, so it
        // does nothing elsewhere.
        if (modifiers != ModifierKeys.None) return false;
        if (key == Key.F5 || (key == Key.Enter && IsUnreachable))
        {
            // The returned task is not awaited; RunChecksAsync handles its own failures and shows
            // them on screen.
            RetryAsync();
            return true;
        }
        return false;
    }

    // --- akış ---

    private void ResetSteps()
    {
        // The server row starts as running and the other rows as pending. Route is cleared so a
        // route left from an earlier run is never read as the result of this one.
        ServerStep.Set(CheckStatus.Running, "Aranıyor…");
        DatabaseStep.Set(CheckStatus.Pending, "Bekliyor");
        LicenseStep.Set(CheckStatus.Pending, "Bekliyor");
        CloudStep.Set(CheckStatus.Pending, "Bekliyor");
        Reason = null;
        Technical = null;
        CanStartService = false;
        CanRepair = false;
        StartingSeconds = 0;
        StartingPercent = 0;
        StartingText = null;
        Route = null;
    }

    /// <summary>
    /// Shows the checks in row order (server, database, license, cloud), pausing between rows.
    /// Cancellation of this run ends it silently; any other exception ends on the error screen.
    /// </summary>
    private async Task RunChecksAsync(bool afterServiceStart = false)
    {
        // The new source is linked to PageToken, so either leaving the page or starting a newer
        // run cancels this one.
        _runCts?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(PageToken);
        _runCts = cts;
        var ct = cts.Token;
        try
        {
            Stage = StartupStage.Checking;
            ResetSteps();

            // A false result means ResolveAddressAsync has already navigated to the
            // connect-to-main screen, so this run just ends.
            if (!await ResolveAddressAsync(ct)) return;

            ServerStep.Detail = "Aranıyor…";
            // The cloud probe starts before the server check so the two run at the same time. In
            // demo mode it is an already-finished true.
            var cloud = _demo ? Task.FromResult(true) : _probe.CheckCloudAsync(ct);

            var check = await CheckAsync(ct);
            if (afterServiceStart && check.Reach is ServerReach.Refused or ServerReach.Timeout)
                // Elle başlatılan sunucu ilk denemede henüz yanıt vermeyebilir; "hazırlanıyor" olarak beklenir.
                check = check with { Reach = ServerReach.Starting };
            // HandleNotReadyAsync either returns a reachable check after polling or has already
            // put up the error screen; the next line ends the run in the second case.
            if (check.Reach != ServerReach.Reachable) check = await HandleNotReadyAsync(check, ct);
            if (check.Reach != ServerReach.Reachable || check.Info is null) return;
            // Returns from the starting panel back to the checking rows after a successful wait.
            Stage = StartupStage.Checking;
            var info = check.Info;
            // Shows ProductVersion when present and falls back to Version.
            ServerStep.Set(CheckStatus.Ok, $"Bulundu · {DisplayAddress()} · {info.ProductVersion ?? info.Version}");
            await Pause(ct);

            DatabaseStep.Set(CheckStatus.Ok, "Hazır"); // sağlıklı yanıtla açık ve bağlıdır
            await Pause(ct);

            // The shared license state is updated before the row text is computed, so other
            // screens see the same license the row shows.
            if (info.License is { } lic) _license?.Update(lic);
            var (licenseState, licenseText) = LicenseRow(info);
            LicenseStep.Set(licenseState, licenseText);
            await Pause(ct);

            // cloudSeen is true only when the cloud probe finished before CloudWait ran out. For
            // example, with 250 ms allowed and a probe taking 1 s, the row reads "checking in
            // background" and the continuation below fills it in later.
            var cloudSeen = await Task.WhenAny(cloud, Task.Delay(CloudWait, ct)) == cloud;
            if (cloudSeen && cloud.Result)
            {
                CloudStep.Set(CheckStatus.Ok, "Bağlı");
            }
            else if (cloudSeen)
            {
                CloudStep.Set(CheckStatus.Warning, "Bağlantı yok — kasa yine çalışır; lisans ve yedek internet gelince eşitlenir.");
            }
            else
            {
                CloudStep.Set(CheckStatus.Info, "Arka planda denetleniyor");
                // The continuation returns to the UI thread through Ctx.Ui.Post. It changes the
                // row only if the probe ran to completion, so a faulted or cancelled probe leaves
                // the background text in place.
                _ = cloud.ContinueWith(t => Ctx.Ui.Post(() =>
                {
                    if (t.Status == TaskStatus.RanToCompletion)
                        CloudStep.Set(t.Result ? CheckStatus.Ok : CheckStatus.Warning, t.Result ? "Bağlı" : "Bağlantı yok — kasa yine çalışır; lisans ve yedek internet gelince eşitlenir.");
                }), TaskScheduler.Default);
            }

            // A secondary register cannot finish the main register's first setup, so it stops here
            // with a message. The main register itself goes on to the setup route through Decide.
            if (info.SetupRequired && !IsMain)
            {
                ShowProblem("Ana kasada ilk kurulum henüz yapılmamış. Önce ana kasa bilgisayarında Lokmo'yu açıp kurulumu tamamlayın.", check.Technical, false);
                return;
            }

            // The update attempt comes only after the server is reachable and setup is not
            // blocking. A true result means the program is shutting down, so no navigation
            // follows.
            if (await TryStartupUpdateAsync(ct)) return;

            // The device credential is loaded now so Decide sees the current registration state.
            await _device.LoadAsync(ct);
            Route = Decide(info, _device.Current is not null);
            Stage = StartupStage.Ready;
            // A zero or negative ReadyDwell skips the wait and navigates at once.
            if (ReadyDwell > TimeSpan.Zero)
                await Task.Delay(ReadyDwell, ct);
            await GoAsync(Route.Value);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Sayfa geçti ya da yeni denetim başladı.
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "İlk ekran denetimi");
            // The technical line carries the probe's classification of the exception followed by
            // its message.
            ShowProblem("Lokmo sunucusu açıldı ama başlatılamadı. Destek ekibimize ulaşın.", StartupProbe.Classify(ex) + ": " + ex.Message, false);
        }
    }

    private void ReadUpdateOutcome()
    {
        // The guard ensures the outcome is consumed only once; demo mode never shows update
        // messages.
        if (_outcomeRead || _startupUpdate is null || _demo)
            return;
        _outcomeRead = true;
        // The formatting culture is fixed, so the version text does not depend on the machine's
        // regional settings.
        UpdateResult = _startupUpdate.ConsumeOutcome(out var version) switch
        {
            StartupUpdateOutcome.Updated => string.Format(
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), "Lokmo {0} sürümüne güncellendi.", version),
            StartupUpdateOutcome.NotInstalled => string.Format(
                System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), "Lokmo {0} bu açılışta kurulamadı; program mevcut sürümle açıldı. Güncelleme program kapanınca ya da gece yeniden denenir.", version),
            _ => null
        };
    }

    /// <summary>
    /// Returns true only when an update has started and shutdown is scheduled. Phase reports may
    /// arrive on any thread, so each one is marshalled to the UI through Ctx.Ui.Post.
    /// </summary>
    private async Task<bool> TryStartupUpdateAsync(CancellationToken cancellationToken)
    {
        if (_startupUpdate is null || _demo)
            return false;

        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var started = await _startupUpdate.TryStartAsync(
            (phase, detail) => Ctx.Ui.Post(() =>
            {
                switch (phase)
                {
                    // The check phase changes nothing on screen; the update panel appears only
                    // once there is something to install.
                    case StartupUpdatePhase.Checking:
                        return;
                    // A server install resets the panel to two lines: a header and the backup step
                    // that progress reports will overwrite.
                    case StartupUpdatePhase.ServerInstalling:
                        Stage = StartupStage.Updating;
                        UpdateLines.Clear();
                        UpdateLines.Add(detail is null
                            ? "Lokmo sunucusu güncelleniyor. Önce güvenlik yedeği alınır; adisyonlarınız korunur."
                            : string.Format(tr, "Lokmo sunucusu {0} kuruluyor. Önce güvenlik yedeği alınır; adisyonlarınız korunur.", detail));
                        UpdateLines.Add(StartupServerInstall.StepText(UpdateStep.Backup));
                        UpdatePercent = 5;
                        return;
                    // Each report replaces the last line in place, and the percent climbs by 8 up
                    // to 45. For example: 5, 13, 21, 29, 37, 45, 45.
                    case StartupUpdatePhase.ServerProgress:
                        if (UpdateLines.Count > 0)
                            UpdateLines[^1] = detail ?? string.Empty;
                        else
                            UpdateLines.Add(detail ?? string.Empty);
                        UpdatePercent = Math.Min(45, UpdatePercent + 8);
                        return;
                    // The last progress line is removed only when there are more than one, so the
                    // header always survives.
                    case StartupUpdatePhase.ServerUpdated:
                        if (UpdateLines.Count > 1)
                            UpdateLines.RemoveAt(UpdateLines.Count - 1);
                        UpdateLines.Add(string.Format(tr, "Lokmo sunucusu {0} sürümüne güncellendi.", detail));
                        UpdatePercent = 50;
                        return;
                    case StartupUpdatePhase.ServerSkipped:
                        UpdateResult = detail;
                        return;
                    case StartupUpdatePhase.DesktopPackageWaiting:
                        Stage = StartupStage.Updating;
                        UpdateLines.Add("Kasa programı paketi hazırlanıyor…");
                        return;
                    case StartupUpdatePhase.DesktopPackageLater:
                        UpdateResult = "Sunucu güncellendi. Kasa programı paketi hazır olunca kapanışta ya da sonraki açılışta kurulacak.";
                        return;
                    // Lines are cleared only if the update panel was not already showing. The
                    // "package preparing" placeholder is swapped for the verified line, and the
                    // percent never goes backwards.
                    case StartupUpdatePhase.Verified:
                        if (Stage != StartupStage.Updating)
                            UpdateLines.Clear();
                        Stage = StartupStage.Updating;
                        if (UpdateLines.Count > 0 && UpdateLines[^1] == "Kasa programı paketi hazırlanıyor…")
                            UpdateLines.RemoveAt(UpdateLines.Count - 1);
                        UpdateLines.Add(string.Format(tr, "Lokmo {0} bulundu; imza ve bütünlük doğrulandı.", detail));
                        UpdatePercent = Math.Max(UpdatePercent, 60);
                        return;
                    case StartupUpdatePhase.BackedUp:
                        UpdateLines.Add("Bu bilgisayardaki kasa ayarları yedeklendi. Adisyonlarınız sunucuda duruyor, etkilenmez.");
                        UpdatePercent = 75;
                        return;
                    case StartupUpdatePhase.Installing:
                        UpdateLines.Add(string.Format(tr, "Lokmo {0} kuruluyor. Program kapanıp yeni sürümle kendiliğinden açılacak; birkaç dakika sürebilir.", detail));
                        UpdatePercent = 90;
                        return;
                }
            }),
            IsMain,
            cancellationToken);
        // Exposed so tests can see whether the attempt started.
        StartupUpdateStarted = started;
        if (!started)
        {
            // If the update panel was shown but nothing started, the screen goes back to the
            // checking rows through the same UI post path used by the phase updates.
            if (Stage == StartupStage.Updating)
                Ctx.Ui.Post(() => Stage = StartupStage.Checking);
            return false;
        }
        // The delay uses CancellationToken.None, so leaving the page cannot stop the shutdown once
        // the update has started.
        if (UpdateDwell > TimeSpan.Zero)
            await Task.Delay(UpdateDwell, CancellationToken.None);
        Ctx.Ui.Post(Shutdown);
        return true;
    }

    /// <summary>Sunucu durumuna ve cihaz kaydına göre denetimden sonraki sayfayı seçer.</summary>
    public static StartupRoute Decide(ServerInfoDto info, bool hasDevice)
    {
        // Routing rules: no setup needed and a stored device goes to login; no setup needed and no
        // device goes to device registration; setup needed goes to setup choice. For example,
        // SetupRequired false with hasDevice false gives DeviceRegister.
        if (!info.SetupRequired)
            return hasDevice ? StartupRoute.Login : StartupRoute.DeviceRegister;

        return StartupRoute.SetupChoice;
    }

    private async Task GoAsync(StartupRoute route)
    {
        switch (route)
        {
            // Uses the license navigator's setup choice when one is available, and falls back to
            // the plain first-setup page otherwise.
            case StartupRoute.SetupChoice:
                if (_licenseNav is not null) await _licenseNav.ToSetupChoiceAsync();
                else await Ctx.Navigator.ToFirstSetupAsync();
                break;
            case StartupRoute.Login:
                await Ctx.Navigator.ToLoginAsync();
                break;
            case StartupRoute.DeviceRegister:
                await Ctx.Navigator.ToDeviceRegisterAsync();
                break;
            // Connect-to-main opens the server settings screen, where this register enters the
            // main register's address.
            case StartupRoute.ConnectToMain:
                await Ctx.Navigator.ToSetupAsync();
                break;
        }
    }

    internal static (CheckStatus State, string Text) LicenseRow(ServerInfoDto info)
    {
        // Setup comes first, so no license row is derived before setup is done.
        if (info.SetupRequired)
            return (CheckStatus.Info, "Kurulumda seçilecek (lisans anahtarı ya da 14 gün ücretsiz deneme)");

        var lic = info.License;
        if (lic is null) return (CheckStatus.Info, "Girişten sonra denetlenecek");

        // A trial in a valid state warns when TrialDaysLeft is 3 or less. For example, 3 gives
        // Warning and 4 gives Ok; a null count does not match the pattern and gives Ok.
        if (lic.IsTrial && lic.State is LicenseStateCode.Valid or LicenseStateCode.ValidWithWarnings)
            return (lic.TrialDaysLeft is <= 3 ? CheckStatus.Warning : CheckStatus.Ok, ConnectionTexts.LicenseTrial(lic.TrialDaysLeft));
        // Any license state not listed falls through to an error row with the display text for
        // that state.
        return lic.State switch
        {
            LicenseStateCode.Valid => (CheckStatus.Ok, "Etkin"),
            LicenseStateCode.ValidWithWarnings or LicenseStateCode.SubscriptionGrace => (CheckStatus.Warning, LicenseDisplay.StateText(lic.State)),
            LicenseStateCode.NotActivated => (CheckStatus.Warning, "Etkinleştirilmemiş"),
            _ => (CheckStatus.Error, LicenseDisplay.StateText(lic.State))
        };
    }

    /// <summary>
    /// The main register and demo mode show a fixed local label. Otherwise only the host part of an
    /// absolute URL is shown; a URL that cannot be parsed is shown as it is, and a null URL as "-".
    /// </summary>
    private string DisplayAddress()
    {
        if (_demo) return "Bu bilgisayar";
        var url = _settings.Current.ServerUrl;
        if (IsMain) return "Bu bilgisayar";
        return System.Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url ?? "-";
    }

    /// <summary>
    /// A zero or negative StepDelay skips the delay entirely, which is how tests step through
    /// without waiting.
    /// </summary>
    private Task Pause(CancellationToken ct) => StepDelay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(StepDelay, ct);

    /// <summary>Sunucu adresini belirler; adres yoksa yerel sunucu aranır, bulunamazsa ana kasaya bağlanma ekranına geçilir.</summary>
    private async Task<bool> ResolveAddressAsync(CancellationToken ct)
    {
        if (_demo) { IsMain = true; return true; }

        // A saved address is kept. It marks this computer as the main register only if it is a
        // local address or turns out to point at this computer's own server.
        var url = _settings.Current.ServerUrl;
        if (!string.IsNullOrWhiteSpace(url))
        {
            bool isMainKasa = StartupProbe.IsLocalAddress(url);
            if (!isMainKasa) isMainKasa = await AdoptLocalIfOwnServerAsync(url, ct);
            IsMain = isMainKasa;
            return true;
        }

        // With no saved address, machine defaults marked as a terminal send this register straight
        // to the connect-to-main screen without probing.
        var defaults = Galvotec.Pos.Desktop.Infrastructure.MachineDefaults.Read();
        if (defaults?.IsTerminal == true)
        {
            IsMain = false;
            Route = StartupRoute.ConnectToMain;
            await GoAsync(StartupRoute.ConnectToMain);
            return false;
        }
        var local = await _probe.PairLocalAsync(ct);
        // A successful local pairing saves both the URL and the certificate fingerprint.
        if (local.Success) { IsMain = true; await SaveLocalAsync(local); return true; }

        // Pairing failed, but the computer still counts as the main register if the defaults say
        // so, if the local server answered as starting or with a mismatched certificate (so it
        // exists), or if the service is installed.
        var isMain = defaults?.IsMain == true
            || local.Reach is ServerReach.Starting or ServerReach.CertificateMismatch;
        if (!isMain) isMain = await LocalServiceInstalledAsync(ct);
        if (isMain)
        {
            IsMain = true;
            // Saves the default local URL with the fingerprint cleared. That leaves
            // LocalPinMissing true, so CheckAsync re-pairs before its first probe.
            await _settings.SaveAsync(
                _settings.Current with { ServerUrl = "https://localhost:5150", CertificateSha256 = null },
                CancellationToken.None);
            return true;
        }
        IsMain = false;
        Route = StartupRoute.ConnectToMain;
        await GoAsync(StartupRoute.ConnectToMain);
        return false;
    }

    /// <summary>Kayıtlı adres bu bilgisayarın kendi sunucusunu gösteriyorsa yerel adrese çevirir.</summary>
    private async Task<bool> AdoptLocalIfOwnServerAsync(string url, CancellationToken ct)
    {
        // First case: the saved URL is one of this computer's own addresses. It is rewritten to
        // the local equivalent, and the stored fingerprint is kept.
        if (StartupProbe.IsOwnAddress(url))
        {
            var local = StartupProbe.LocalEquivalent(url);
            await _settings.SaveAsync(_settings.Current with { ServerUrl = local }, CancellationToken.None);
            _log?.LogInformation("Sunucu adresi bu bilgisayarın kendi IP'siydi ({Url}); ana kasa kendi sunucusuna {Local} ile bağlanacak.", url, local);
            return true;
        }
        // Second case: a pinned fingerprint that matches the local server's, after normalization,
        // shows the saved URL reaches this computer by another name. Without a pin there is
        // nothing to compare, so the answer is false.
        var pinned = _settings.Current.CertificateSha256;
        if (string.IsNullOrWhiteSpace(pinned)) return false;
        var pair = await _probe.PairLocalAsync(ct);
        if (!pair.Success || pair.ServerUrl is null || pair.CertificateSha256 is null
            || PosHttp.Normalize(pair.CertificateSha256) != PosHttp.Normalize(pinned))
            return false;
        // Settings are saved with CancellationToken.None, so a cancelled run cannot interrupt a
        // save halfway.
        await _settings.SaveAsync(
            _settings.Current with { ServerUrl = pair.ServerUrl, CertificateSha256 = pair.CertificateSha256 },
            CancellationToken.None);
        _log?.LogInformation("Yerel sunucu ayardaki parmak iziyle aynı ({Url} → {Local}); ana kasa kendi sunucusuna yerel adresle bağlanacak.", url, pair.ServerUrl);
        return true;
    }

    /// <summary>Bu bilgisayarda sunucu hizmeti kurulu mu.</summary>
    private async Task<bool> LocalServiceInstalledAsync(CancellationToken ct)
    {
        if (_service is null) return false;
        var s = await _service.QueryAsync(ct);
        // An Unknown state counts as not installed, just like NotInstalled.
        return s is not (LocalServiceState.Unknown or LocalServiceState.NotInstalled);
    }

    private async Task<bool> RepairLocalAsync(CancellationToken ct)
    {
        var local = await _probe.PairLocalAsync(ct);
        // The reach is recorded before the success check, so CheckAsync can use it even when
        // pairing fails.
        _lastLocalReach = local.Reach;
        if (!local.Success) return false;
        await SaveLocalAsync(local);
        return true;
    }

    /// <summary>Ana kasanın HTTPS adresi için kayıtlı sertifika parmak izi yok.</summary>
    private bool LocalPinMissing => IsMain && !_demo
        && (_settings.Current.ServerUrl?.StartsWith("https", System.StringComparison.OrdinalIgnoreCase) ?? false)
        && string.IsNullOrWhiteSpace(_settings.Current.CertificateSha256);

    /// <summary>Sunucuyu denetler; ana kasada sertifika uyuşmazsa yerel eşleşmeyi yenileyip yeniden dener.</summary>
    private async Task<ServerCheck> CheckAsync(CancellationToken ct)
    {
        // The result of this pre-pairing is ignored; the probe that follows shows whether it
        // helped.
        if (LocalPinMissing) await RepairLocalAsync(ct);
        var check = await _probe.CheckServerAsync(ct);

        // On the main register a certificate mismatch triggers a re-pair and a second probe. If
        // re-pairing fails because the local server is starting, in maintenance, refused or timed
        // out, that reach replaces the mismatch so the waiting logic handles it instead of the
        // mismatch error.
        if (check.Reach == ServerReach.CertificateMismatch && IsMain && !_demo)
        {
            if (await RepairLocalAsync(ct))
                check = await _probe.CheckServerAsync(ct);
            else if (_lastLocalReach is ServerReach.Starting or ServerReach.Maintenance or ServerReach.Refused or ServerReach.Timeout)
                check = check with { Reach = _lastLocalReach };
        }
        return check;
    }

    private async Task SaveLocalAsync(LocalPairResult local)
    {
        // Remembered so device credentials can be cleared when the old address pointed away from
        // this computer.
        var previous = _settings.Current.ServerUrl;
        await _settings.SaveAsync(_settings.Current with
        {
            ServerUrl = local.ServerUrl,
            CertificateSha256 = local.CertificateSha256
        }, CancellationToken.None);
        _log?.LogInformation("Yerel sunucuya bağlanıldı ({Source}).", local.Technical);
        // A registration made against another server does not belong to the local one, so it is
        // cleared. A null previous address clears nothing.
        if (previous is not null && !StartupProbe.IsLocalAddress(previous))
            await _device.ClearAsync();
    }

    /// <summary>Sunucu hazır değilse bekleme durumunda yoklar, değilse hata ekranını gösterir.</summary>
    private async Task<ServerCheck> HandleNotReadyAsync(ServerCheck check, CancellationToken ct)
    {
        // boot is taken only from this first call and decides the wording for the whole wait;
        // later calls discard it.
        var (waiting, boot, service) = await IsWaitingStateAsync(check, ct);
        if (!waiting)
        {
            ShowUnreachable(check, service);
            return check;
        }

        Stage = StartupStage.Starting;
        var sw = Stopwatch.StartNew();
        var bootText = boot;
        do
        {
            ApplyStarting(check, sw.Elapsed, bootText);

            // A server hint is clamped to 1–5 seconds and then capped at PollInterval. For
            // example, a hint of 30 becomes 5 and then 2 with the default interval, and a hint of
            // 1 stays 1.
            var delay = check.RetryAfterSeconds.HasValue
                ? TimeSpan.FromSeconds(Math.Clamp(check.RetryAfterSeconds.Value, 1, 5))
                : PollInterval;
            if (delay > PollInterval) delay = PollInterval;
            await Task.Delay(delay, ct);

            // Each poll goes through CheckAsync, so a certificate mismatch during the wait is
            // still repaired.
            check = await CheckAsync(ct);
            if (check.Reach == ServerReach.Reachable) return check;
            (waiting, _, service) = await IsWaitingStateAsync(check, ct, alreadyWaiting: true);
            if (!waiting)
            {
                ShowUnreachable(check, service);
                return check;
            }
        } while (sw.Elapsed < StartingTimeout);

        // On timeout the start button is offered only on the main register, and only when the last
        // answer was a refused connection.
        ShowProblem(
            check.Message ?? (check.Reach == ServerReach.DatabaseDown
                ? "Veritabanı açılamadı. Bilgisayarı yeniden başlatmayı deneyin; düzelmezse destek ekibimize ulaşın."
                : "Sunucu 2 dakikada açılmadı."),
            check.Technical,
            canStartService: IsMain && check.Reach == ServerReach.Refused);
        return check;
    }

    private void ApplyStarting(ServerCheck check, TimeSpan elapsed, bool boot)
    {
        // A maintenance answer whose phase is "update" gets the update message; any other
        // maintenance is treated as a restore from backup.
        if (check.Reach == ServerReach.Maintenance)
            Reason = check.Phase == "update"
                ? "Lokmo güncelleniyor. Yaklaşık 1–2 dakika sürer; verileriniz korunuyor."
                : "Yedekten geri yükleme sürüyor. Bitince kendiliğinden bağlanır.";
        else
            Reason = boot
                ? "Bilgisayar yeni açıldı; Lokmo sunucusu birkaç dakika içinde kendiliğinden başlar."
                : "Lokmo sunucusu hazırlanıyor. Bu ekran hazır olunca kendiliğinden geçer.";

        // A server-supplied message wins; otherwise known phases map to short texts, with
        // DatabaseDown as a fallback.
        StartingText = check.Message ?? check.Phase switch
        {
            "waiting_for_database" => "Veritabanı açılıyor…",
            "initializing" => "Veriler hazırlanıyor…",
            _ when check.Reach == ServerReach.DatabaseDown => "Veritabanı açılıyor…",
            _ => null
        };
        StartingSeconds = (int)elapsed.TotalSeconds;
        // The percent is elapsed time over StartingTimeout, capped at 100; for example, 30 s of
        // 120 s gives 25. A zero timeout gives 0 instead of dividing by zero.
        StartingPercent = StartingTimeout.TotalSeconds <= 0
            ? 0
            : Math.Min(100, elapsed.TotalSeconds * 100 / StartingTimeout.TotalSeconds);
        Technical = check.Technical;

        // A refused or timed-out connection means the service is not answering yet, so the row
        // keeps searching; any other answer means the server was found.
        ServerStep.Set(check.Reach is ServerReach.Refused or ServerReach.Timeout ? CheckStatus.Running : CheckStatus.Ok,
            check.Reach is ServerReach.Refused or ServerReach.Timeout ? "Aranıyor…" : "Bulundu");
        DatabaseStep.Set(CheckStatus.Running, "Açılıyor…");
        // The start button is offered only while waiting for a delayed start after boot.
        CanStartService = IsMain && boot && _service is not null;
    }

    /// <summary>
    /// Returns whether to keep polling, whether the wait is the after-boot case, and the service
    /// state that was queried (Unknown when none was queried).
    /// </summary>
    private async Task<(bool Waiting, bool Boot, LocalServiceState Service)> IsWaitingStateAsync(ServerCheck check, CancellationToken ct, bool alreadyWaiting = false)
    {
        switch (check.Reach)
        {
            // These reaches mean the server answered but is not ready yet, so polling always
            // continues.
            case ServerReach.Starting:
            case ServerReach.Maintenance:
            case ServerReach.DatabaseDown:
                return (true, false, LocalServiceState.Unknown);
            case ServerReach.Refused:
            case ServerReach.Timeout:
                // Refused or timed out only waits on the main register with service control,
                // because only there can the service state be queried.
                if (IsMain && _service is not null)
                {
                    var service = await _service.QueryAsync(ct);
                    if (service is LocalServiceState.Starting or LocalServiceState.Running)
                        return (true, false, service);
                    // Bilgisayar yeni açıldıysa Windows hizmeti gecikmeli başlatır; beklenir.
                    if (service == LocalServiceState.Stopped && _service.Uptime < BootGrace)
                        return (true, true, service);
                    // A stopped service past BootGrace, or any other state, ends the wait; Unknown
                    // keeps it going only once polling has already begun.
                    return (alreadyWaiting && service == LocalServiceState.Unknown, false, service);
                }
                break;
        }

        return (false, false, LocalServiceState.Unknown);
    }

    private void ShowUnreachable(ServerCheck check, LocalServiceState serviceState)
    {
        // Arms are tried in order, so the NotInstalled case must stay above the general refused
        // arm. Repair is offered only for a secondary register that has a mismatched certificate
        // or no address.
        var (reason, canStartService, canRepair) = (check.Reach, local: IsMain) switch
        {
            (ServerReach.Refused, true) when serviceState == LocalServiceState.NotInstalled =>
                ("Bu bilgisayarda Lokmo sunucusu bulunamadı. Kurulumu yeniden çalıştırın ya da destek isteyin.", false, false),
            (ServerReach.Refused or ServerReach.Timeout, true) =>
                ("Lokmo sunucusu bu bilgisayarda çalışmıyor. İnternetle ilgisi yok; sunucuyu başlatın ya da bilgisayarı yeniden başlatın.", _service is not null, false),
            (ServerReach.Refused, false) =>
                ("Ana kasa yanıt vermiyor. İnternet gerekmez: ana kasa bilgisayarının açık ve Lokmo'nun çalışır olduğundan emin olun.", false, false),
            (ServerReach.Timeout, false) =>
                ("Ana kasaya restoran içi ağ üzerinden ulaşılamıyor (internet gerekmez). Modem/switch açık mı, bu bilgisayarın ağ kablosu takılı ya da Wi-Fi bağlı mı denetleyin; ana kasa açık olmalı.", false, false),
            (ServerReach.CertificateMismatch, true) =>
                ("Yerel sunucu yeniden kurulmuş; bağlantı yenilenemedi.", false, false),
            (ServerReach.CertificateMismatch, false) =>
                ("Ana kasa tanınamadı (yeniden kurulmuş olabilir). Bu kasayı ana kasayla yeniden eşleştirin.", false, true),
            (ServerReach.StartFailed, _) =>
                ("Lokmo sunucusu açıldı ama başlatılamadı. Destek ekibimize ulaşın.", false, false),
            (ServerReach.DatabaseDown, _) =>
                ("Veritabanı açılamadı. Bilgisayarı yeniden başlatmayı deneyin; düzelmezse destek ekibimize ulaşın.", false, false),
            (ServerReach.NoAddress, _) =>
                ("Bu kasa henüz bir ana kasaya bağlanmadı.", false, !IsMain),
            _ =>
                ("Bu adreste Lokmo sunucusu yok. Sunucu adresini denetleyin.", false, false)
        };
        ShowProblem(reason, check.Technical, canStartService);
        // Set after ShowProblem because ShowProblem never touches CanRepair; other error paths
        // keep the false value set by ResetSteps.
        CanRepair = canRepair;
    }

    private void ShowProblem(string reason, string? technical, bool canStartService)
    {
        Stage = StartupStage.Unreachable;
        Reason = reason;
        CanStartService = canStartService;
        // A server row that already reached Ok is kept. A database row still running or pending
        // becomes an error if the server was found, or goes back to pending if it was not; for
        // example, a timeout while the database is opening leaves the server row Ok and the
        // database row in error.
        var serverReady = ServerStep.Status == CheckStatus.Ok;
        if (!serverReady) ServerStep.Set(CheckStatus.Error, "Ulaşılamadı");
        if (DatabaseStep.Status is CheckStatus.Running or CheckStatus.Pending)
            DatabaseStep.Set(serverReady ? CheckStatus.Error : CheckStatus.Pending, serverReady ? "Hazır değil" : "Bekliyor");
        Technical = BuildTechnical(technical);
    }

    private string BuildTechnical(string? detail)
    {
        // Gathers the address, program version, machine name and role, the fingerprint and detail
        // when present, and the local time, one item per line.
        var lines = new List<string>
        {
            "Adres: " + (_settings.Current.ServerUrl ?? "-"),
            "Kasa programı: " + HelpViewModel.AppVersion,
            "Bilgisayar: " + (MachineNameForDisplay ?? System.Environment.MachineName) + " · " + (IsMain ? "ana kasa (yerel sunucu)" : "ek kasa")
        };
        if (!string.IsNullOrWhiteSpace(_settings.Current.CertificateSha256))
            lines.Add("Sertifika parmak izi: " + _settings.Current.CertificateSha256);
        if (!string.IsNullOrWhiteSpace(detail)) lines.Add("Ayrıntı: " + detail);
        lines.Add($"Zaman: {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Teknik ayrıntıda gösterilecek bilgisayar adı; boşsa makinenin adı kullanılır.</summary>
    internal static string? MachineNameForDisplay { get; set; }

    /// <summary>Ekran görüntüsü ve testler için sayfayı verilen durumda gösterir.</summary>
    internal void ShowForCapture(StartupStage stage, bool isMain, ServerCheck check, LocalServiceState service = LocalServiceState.Stopped, bool technical = false)
    {
        // Cancels any running check and sets the screen directly from the given values, without
        // probing or navigating.
        _runCts?.Cancel();
        IsMain = isMain;
        ResetSteps();
        if (stage == StartupStage.Starting)
        {
            Stage = StartupStage.Starting;
            // A fixed 23 seconds of elapsed time gives the captured starting screen a stable
            // progress value.
            ApplyStarting(check, TimeSpan.FromSeconds(23), boot: false);
        }
        else if (stage == StartupStage.Unreachable)
        {
            ShowUnreachable(check, service);
        }
        else
        {
            Stage = stage;
            var info = check.Info;
            // For the other stages, all rows are shown as successful when the check carries server
            // info; the license row still uses LicenseRow.
            if (info is not null)
            {
                ServerStep.Set(CheckStatus.Ok, $"Bulundu · Bu bilgisayar · {info.ProductVersion ?? info.Version}");
                DatabaseStep.Set(CheckStatus.Ok, "Hazır");
                var (state, text) = LicenseRow(info);
                LicenseStep.Set(state, text);
                CloudStep.Set(CheckStatus.Ok, "Bağlı");
            }
        }
        ShowTechnical = technical;
    }
}
