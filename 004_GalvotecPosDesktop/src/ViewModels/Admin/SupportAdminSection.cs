/*
 * Admin view model that loads the register's health summary from the API and shows it as a status
 * level, localized summary lines, self-repair entries and problem reasons, each reason paired with
 * a known-issue entry. It also runs a remote support session. The Remote property attaches to a
 * shared session object and re-raises every bound property whenever that session reports a change.
 * While a session is active, a one-second dispatcher timer refreshes the countdown, and every
 * fifth tick it re-polls the cloud delivery state until that state is "sent". Commands run through
 * the base class's Run wrapper. The support bundle is downloaded first and only then written to a
 * path the user picks.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.RemoteSupport;
using Galvotec.Pos.Desktop.Views.Admin;
using Galvotec.Destek;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Destek ve Sağlık: yönetici kasanın durumunu kendi ekranında görür, sorunlu durumlar için
/// çözüm adımlarını okur, destek paketini dosyaya kaydeder ve uzaktan destek oturumu açar.
/// </summary>
public sealed partial class SupportAdminSection : AdminSection
{
    /// <summary>Ekranın sabit yazıları.</summary>
    public const string Intro = "Lokmo kendi durumunu izler ve çoğu sorunu kendisi düzeltir. " +
                                "Bir sorun görürseniz önce aşağıdaki adımları deneyin; çözülmezse " +
                                "\"Destek paketi oluştur\" ile dosyayı hazırlayıp destek hattına gönderin.";

    public const string KnownIssuesHint = "Sorununuzun başlığına dokunun ve adımları sırayla deneyin.";

    public const string RemoteIntro = "GALVOTEC destek ekibi bilgisayarınıza yalnız sizin izninizle bağlanır. " +
                                      "İşi bitince \"Bitir\"e basın.";

    public const string RemoteNote =
        "Bağlantı yalnız GALVOTEC'nın Türkiye'deki sunucusu üzerinden ve yalnız siz istediğinizde kurulur. " +
        "Ekrandaki bağlantı numarası ve tek seferlik şifre GALVOTEC Merkez'e de iletilir; destek çalışanı bağlanmak " +
        "istediğinde ekranınızda ayrıca \"Kabul et\" sorulur. \"Bitir\"e bastığınızda ya da süre dolunca program " +
        "kapanır ve şifre geçersiz olur. Kimin izin verdiği, başlangıç ve bitiş denetim kaydına yazılır (şifre " +
        "yazılmaz). Ekranınız kaydedilmez; dosya aktarımı kapalıdır.";

    public const string RemoteHowSteps =
        "1. \"GALVOTEC'dan yardım iste\"ye basın; yetkili PIN'i istenir.\n" +
        "2. İsterseniz sorunu tek cümleyle yazın, süreyi seçin.\n" +
        "3. Ekranda çıkan bağlantı numarası ve şifre GALVOTEC'ya kendiliğinden gider; telefonda sorulursa okuyun.\n" +
        "4. Destek çalışanı bağlanırken çıkan pencerede \"Kabul et\"e basın.\n" +
        "5. İş bitince \"Bitir\"e basın; basmazsanız süre dolunca kendiliğinden kapanır.";

    public const string RemoteCallText = "Destek hattını ara: +90 500 000 00 00";
    public const string RemoteStartText = "GALVOTEC'dan yardım iste";

    public const string BundleNote =
        "Paket: program sürümü, sağlık özeti, onarım kayıtları ve son 3 günün günlükleri. E-posta, telefon, " +
        "kimlik/kart numarası ve parola gibi bilgiler maskelenir; veritabanı ve yedekler pakete girmez.";

    public const string ContactText =
        "GALVOTEC Destek: +90 500 000 00 00 (telefon / WhatsApp) · info@vendor.example · Hafta içi 09:00–18:00";

    /// <summary>
    /// Fixed culture for every date and time format below, so separators and digits do not follow
    /// the machine's current culture.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kasanın kendi özeti; null iken ekran yüklenmedi.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LevelText), nameof(LevelKind), nameof(SummaryLines), nameof(SelfHealLines),
        nameof(HasSelfHeal), nameof(CloudText))]
    private SupportHealthDto? _health;

    /// <summary>Sorunlu durumlar — "Her şey yolunda" iken boşalır.</summary>
    public ObservableCollection<SupportReasonRow> Reasons { get; } = new();

    /// <summary>
    /// Holds at most five sessions, because LoadSessionsAsync takes only the first five from the
    /// API.
    /// </summary>
    public ObservableCollection<RemoteSessionRow> RemoteSessions { get; } = new();

    /// <summary>
    /// Changes to the collection do not raise this automatically; LoadAsync raises it by hand after
    /// refilling Reasons.
    /// </summary>
    public bool HasReasons => Reasons.Count > 0;

    /// <summary>
    /// Replaceable clock read by RemainingText, so the countdown can be computed against a fixed
    /// time.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    // ---------------------------------------------------------------------
    //  GALVOTEC Destek
    // ---------------------------------------------------------------------

    [ObservableProperty] private string? _remoteNoteText;
    [ObservableProperty] private bool _showRemoteDetails;
    [ObservableProperty] private bool _showRemoteHow;
    /// <summary>
    /// Guards StartRemoteAsync against re-entry and switches the start button's text while a start
    /// is in progress.
    /// </summary>
    [ObservableProperty] private bool _isStartingRemote;

    /// <summary>
    /// Stays null until Remote is first read or assigned.
    /// </summary>
    private RemoteSupportSession? _remote;

    /// <summary>Güvenlik araçları penceresiyle aynı oturumu paylaşır.</summary>
    public RemoteSupportSession Remote
    {
        get
        {
            // Lazily binds to the shared session through the setter rather than the field, so the
            // Changed subscription and the first property refresh still happen.
            if (_remote is null) Remote = RemoteSupportSession.Shared;
            return _remote!;
        }
        set
        {
            // Assigning the same instance again returns early, which keeps OnRemoteChanged from
            // being subscribed twice.
            if (ReferenceEquals(_remote, value)) return;
            // Detaches from the previous session so its events no longer refresh this screen.
            if (_remote is not null) _remote.Changed -= OnRemoteChanged;
            _remote = value;
            _remote.Changed += OnRemoteChanged;
            RemoteStateChanged();
        }
    }

    public bool HasActiveRemote => Remote.IsActive;

    public string ConnectionIdText => Kod16DestekProcess.FormatId(Remote.ConnectionId);
    public string PasswordText => Kod16DestekProcess.FormatPassword(Remote.Password);

    public string StartButtonText => IsStartingRemote ? "GALVOTEC Destek hazırlanıyor…" : RemoteStartText;

    /// <summary>
    /// Hook raised when IsStartingRemote changes; StartButtonText is computed, so it has to be
    /// announced here.
    /// </summary>
    partial void OnIsStartingRemoteChanged(bool value) => OnPropertyChanged(nameof(StartButtonText));

    /// <summary>Numara GALVOTEC Merkez'e ulaştı mı?</summary>
    public string CloudStatusText
    {
        get
        {
            // Any state not listed, including null, falls to the last arm, which tells the user to
            // read the details out over the phone.
            return Remote.CloudState switch
            {
                "sent" => "✓ Bilgiler GALVOTEC Merkez'e iletildi. Destek ekibi birazdan bağlanacak.",
                "pending" => "Bilgiler GALVOTEC Merkez'e iletiliyor…",
                "no_license" => "Lisans etkin olmadığı için Merkez'e iletilemedi: numarayı ve şifreyi destek hattına telefonla söyleyin.",
                "failed" => "Merkez'e iletilemedi (internet?). Yeniden deneniyor; acilse numarayı ve şifreyi telefonla söyleyin.",
                _ => "Numarayı ve şifreyi destek hattına telefonla söyleyin.",
            };
        }
    }

    public bool CloudSent => Remote.CloudState == "sent";
    /// <summary>
    /// Both past-session members filter RemoteSessions to inactive rows, and the list keeps at most
    /// three of them in API order.
    /// </summary>
    public bool HasPastRemote => RemoteSessions.Any(s => !s.IsActive);

    public IReadOnlyList<RemoteSessionRow> PastRemoteSessions =>
        RemoteSessions.Where(s => !s.IsActive).Take(3).ToList();

    /// <summary>Kalan süre ve oturumun kendiliğinden kapanacağı saat.</summary>
    public string RemainingText
    {
        get
        {
            // Returns empty when the session has no expiry time.
            if (Remote.ExpiresAt is not { } expiresLocal) return "";
            var left = expiresLocal - Now();
            // Clamped so an expired session shows zeros instead of a negative span.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            // Hours appear only from one hour up. For example, 1 h 5 min 9 s gives "1:05:09", 42
            // min 7 s gives "42:07", and 25 h gives "25:00:00".
            var span = left.TotalHours >= 1
                ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
                : $"{left.Minutes:00}:{left.Seconds:00}";
            return $"Kalan süre: {span} · {expiresLocal.ToLocalTime().ToString("HH:mm", Tr)}'de kendiliğinden kapanır";
        }
    }

    /// <summary>Oturum süresi, dakika. 60 dakika varsayılan.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Is30Minutes), nameof(Is60Minutes), nameof(Is120Minutes))]
    private int _remoteMinutes = 60;

    /// <summary>
    /// Radio-button pattern: only a true value sets the minutes, so unchecking a button changes
    /// nothing. The attribute on the field notifies all three flags.
    /// </summary>
    public bool Is30Minutes { get => RemoteMinutes == 30; set { if (value) RemoteMinutes = 30; } }
    public bool Is60Minutes { get => RemoteMinutes == 60; set { if (value) RemoteMinutes = 60; } }
    public bool Is120Minutes { get => RemoteMinutes == 120; set { if (value) RemoteMinutes = 120; } }

    /// <summary>Bilinen sorunlar kütüphanesi.</summary>
    public IReadOnlyList<KnownIssue> KnownIssueList => KnownIssues.All;

    private System.Windows.Threading.DispatcherTimer? _countdown;

    protected override bool AffectedByLicense => false;

    public SupportAdminSection(PageContext ctx, Func<Func<CancellationToken, Task>, Task<bool>> run)
        : base("Destek ve sağlık", "\uE95E", ctx, run)
    {
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Setting Health raises the level, summary, self-repair and cloud-text properties listed
        // on the field.
        Health = await Ctx.Api.GetSupportHealthAsync(ct);

        // Reasons are rebuilt on every load. Each reason is paired with the known issue looked up
        // by its code.
        Reasons.Clear();
        foreach (var reason in Health.Reasons)
            Reasons.Add(new SupportReasonRow(reason, KnownIssues.ForReason(reason.Code)));
        OnPropertyChanged(nameof(HasReasons));
        // Session history loads after health, with the same token.
        await LoadSessionsAsync(ct);
    }

    private async Task LoadSessionsAsync(CancellationToken ct)
    {
        var sessions = await Ctx.Api.GetRemoteSupportSessionsAsync(ct);
        RemoteSessions.Clear();
        foreach (var dto in sessions.Take(5))
            RemoteSessions.Add(new RemoteSessionRow(dto));
        // Cloud state is refreshed only for an active session. RemoteStateChanged then starts or
        // stops the countdown to match.
        if (Remote.IsActive)
            await Remote.RefreshCloudStateAsync(ct);
        RemoteStateChanged();
    }

    private void OnRemoteChanged(object? sender, EventArgs e)
    {
        // Changed may fire off the UI thread, so the refresh is posted to the UI dispatcher unless
        // the caller is already on it.
        if (Ctx.Ui.CheckAccess()) RemoteStateChanged();
        else Ctx.Ui.Post(RemoteStateChanged);
    }

    private void RemoteStateChanged()
    {
        OnPropertyChanged(nameof(HasActiveRemote));
        OnPropertyChanged(nameof(ConnectionIdText));
        OnPropertyChanged(nameof(PasswordText));
        OnPropertyChanged(nameof(CloudStatusText));
        OnPropertyChanged(nameof(CloudSent));
        OnPropertyChanged(nameof(HasPastRemote));
        OnPropertyChanged(nameof(PastRemoteSessions));
        OnPropertyChanged(nameof(RemainingText));
        // Reads the field, so a session that was never bound counts as inactive and stops the
        // timer.
        if (_remote?.IsActive ?? false)
            StartCountdown();
        else
            StopCountdown();
    }

    private void StartCountdown()
    {
        // Only one timer exists at a time. No timer is created on a thread without a WPF
        // dispatcher.
        if (_countdown is not null || System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread) is null) return;

        // Counter local to this timer; StopCountdown drops the timer, so the next start begins
        // again from zero.
        var tick = 0;
        _countdown = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += async (_, _) =>
        {
            OnPropertyChanged(nameof(RemainingText));
            // On ticks 5, 10, 15 and so on, roughly every five seconds, the cloud state is polled
            // again until it reads "sent".
            if (++tick % 5 == 0 && Remote.IsActive && Remote.CloudState != "sent")
                await Run(Remote.RefreshCloudStateAsync);
        };
        _countdown.Start();
    }

    private void StopCountdown()
    {
        // Stops the timer and drops the reference so StartCountdown can create a fresh one.
        _countdown?.Stop();
        _countdown = null;
    }

    [RelayCommand]
    private Task ReloadAsync() => Run(LoadAsync);

    [RelayCommand]
    private async Task CreateBundleAsync()
    {
        (byte[] Zip, string Name)? bundle = null;
        // The closure captures the bundle. If Run reports failure or nothing arrived, no save
        // dialog is shown.
        var ok = await Run(async ct => { bundle = await Ctx.Api.GetSupportBundleAsync(ct); });
        if (!ok || bundle is null) return;

        // The dialog suggests the server-provided file name. Cancelling returns null and ends the
        // command.
        var path = await Ctx.Dialogs.PickSaveFileAsync(bundle.Value.Name, "Zip dosyası (*.zip)|*.zip");
        if (path is null) return;
        try
        {
            await File.WriteAllBytesAsync(path, bundle.Value.Zip);
            // Size shown in whole kilobytes; for example, 153600 bytes shows as 150 KB.
            Message = $"Destek paketi kaydedildi: {Path.GetFileName(path)} ({bundle.Value.Zip.Length / 1024.0:0} KB). " +
                      "Bu dosyayı GALVOTEC destek ekibine gönderin.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message. Any other exception propagates.
            Message = "Dosya kaydedilemedi: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task StartRemoteAsync()
    {
        // Ignores repeated clicks while a start is pending; the finally block always clears the
        // flag.
        if (IsStartingRemote) return;
        IsStartingRemote = true;
        Message = null;
        try
        {
        // A blank note becomes null; anything else is trimmed.
        var problem = string.IsNullOrWhiteSpace(RemoteNoteText) ? null : RemoteNoteText.Trim();
        await Run(async ct =>
        {
            try
            {
                // The session receives a callback that performs the server start behind a PIN
                // approval for the settings permission. An unfinished approval yields null. The
                // note is cleared only when StartAsync returns true.
                if (await Remote.StartAsync(Ctx.Api, async request =>
                    {
                        var result = await Ctx.Approvals.RunAsync(
                            Contracts.Permission.ManageSettings, RemoteStartText,
                            pin => Ctx.Api.StartRemoteSupportAsync(request, pin, ct), true);
                        return result.Completed ? result.Value : null;
                    }, RemoteMinutes, problem, ct))
                    RemoteNoteText = null;
            }
            catch (Kod16DestekException ex)
            {
                // Caught inside Run so this error type reaches the user as the screen message;
                // other errors are left to Run.
                Message = ex.Message;
            }
        });
        // Session history is reloaded whatever the start's outcome.
        await Run(LoadSessionsAsync);
        }
        finally { IsStartingRemote = false; }
    }

    [RelayCommand]
    private void ToggleRemoteDetails() => ShowRemoteDetails = !ShowRemoteDetails;

    [RelayCommand]
    private void ToggleRemoteHow() => ShowRemoteHow = !ShowRemoteHow;

    [RelayCommand]
    private async Task EndRemoteAsync()
    {
        // When no session is active locally but the loaded list still shows an active one, that
        // session is ended on the server by its id, then the list is reloaded.
        if (!Remote.IsActive)
        {
            var old = RemoteSessions.FirstOrDefault(s => s.IsActive);
            if (old is not null)
                await Run(async ct => await Ctx.Api.EndRemoteSupportAsync(old.Dto.Id, ct));
            await Run(LoadSessionsAsync);
            return;
        }

        // Called directly rather than through Run and with no cancellation, so ending cannot be
        // cancelled.
        await Remote.EndAsync("ended", CancellationToken.None);
        Message = "GALVOTEC Destek kapatıldı; şifre artık geçersiz.";
        await Run(LoadSessionsAsync);
    }

    // ---------------------------------------------------------------------
    //  Okunuş — sunucunun sabit kodu yerine ekranın okuyacağı tek tip
    // ---------------------------------------------------------------------

    public string LevelText => Health?.Level switch
    {
        HealthLevel.Green => "Her şey yolunda",
        HealthLevel.Yellow => "İzlenecek bir durum var",
        HealthLevel.Red => "Bakılması gereken bir sorun var",
        _ => "Durum alınamadı",
    };

    /// <summary>
    /// Style key for the level badge; no health data gives the neutral style.
    /// </summary>
    public string LevelKind => Health?.Level switch
    {
        HealthLevel.Green => "Success",
        HealthLevel.Yellow => "Warning",
        HealthLevel.Red => "Error",
        _ => "Neutral",
    };

    public string CloudText
    {
        get
        {
            if (Health is null) return "";
            // If nothing was ever sent, a non-empty last error is shown; otherwise a not-yet-sent
            // text.
            if (Health.LastSentAt is not { } sent) return Health.LastSendError is { Length: > 0 }
                ? "Sağlık özeti gönderilemiyor: " + Health.LastSendError
                : "Sağlık özeti henüz gönderilmedi.";
            return "Sağlık özeti GALVOTEC'ya en son " + sent.ToLocalTime().ToString("dd.MM HH:mm", Tr) + "'de gönderildi.";
        }
    }

    /// <summary>Önemli durumlar.</summary>
    public IReadOnlyList<string> SummaryLines
    {
        get
        {
            var r = Health?.Report;
            if (r is null) return Array.Empty<string>();

            // For example, 93784 seconds reads as 1 day and 2 hours.
            var uptime = TimeSpan.FromSeconds(r.UptimeSeconds);
            // Six lines in fixed order: versions and uptime, backup, fiscal device and printer,
            // disk, database and license, 24-hour counters.
            return new[]
            {
                $"Sunucu sürümü {r.ServerVersion}" + (r.DesktopVersion is { } d ? $" · kasa programı {d}" : "")
                    + $" · {(int)uptime.TotalDays} gün {uptime.Hours} saattir açık",
                "Son yedek: " + (r.Backup.LastLocalAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr) ?? "yok")
                    + " · bulut yedek: " + CloudState(r.Backup.CloudState),
                $"Yazarkasa (ÖKC): {Fiscal(r.Connections.Fiscal)} · yazıcı: "
                    + Printer(r.Connections.Printer)
                    + (r.Connections.PendingPrintJobs > 0 ? $" ({r.Connections.PendingPrintJobs} iş bekliyor)" : ""),
                $"Disk ({r.Disk.Drive}): %{r.Disk.UsedPercent:0} dolu · {r.Disk.FreeMb / 1024.0:0.0} GB boş",
                "Veritabanı: " + (r.Sql.State == "ok" ? "normal" : r.Sql.State == "slow" ? "yavaş" : "ulaşılamıyor")
                    + " · lisans: " + License(r.License),
                $"Son 24 saat: {r.Counters.Errors24h} hata, {r.Counters.Crashes24h} beklenmeyen kapanış",
            };
        }
    }

    /// <summary>
    /// Each entry prefers Detail and falls back to Action. The list is empty when no health has
    /// been loaded.
    /// </summary>
    public IReadOnlyList<string> SelfHealLines =>
        Health?.Report.SelfHeal.Select(a =>
                $"{a.At.ToLocalTime().ToString("dd.MM HH:mm", Tr)} · {(a.Detail ?? a.Action)}")
            .ToList()
        ?? new List<string>();

    /// <summary>
    /// Rebuilds SelfHealLines on every read.
    /// </summary>
    public bool HasSelfHeal => SelfHealLines.Count > 0;

    /// <summary>
    /// This helper and the next two map codes to display text; unknown codes are shown unchanged.
    /// </summary>
    private static string CloudState(string s) => s switch
    {
        "off" => "kapalı", "ok" => "güncel", "pending" => "yükleme bekliyor",
        "failing" => "yüklenemiyor", "no_license_module" => "lisansta yok",
        "not_paired" => "lisans etkinleşince başlar", _ => s,
    };

    private static string Fiscal(string s) => s switch
    {
        "not_configured" => "tanımlı değil", "simulator" => "tanımlı değil (deneme)", "connected" => "bağlı",
        "busy" => "meşgul", "disconnected" => "bağlı değil", "faulted" => "hata", _ => s,
    };

    private static string Printer(string s) => s switch
    {
        "not_configured" => "tanımlı değil", "ok" => "çalışıyor", "failing" => "ulaşılamıyor", _ => s,
    };

    private static string License(HealthLicenseDto l)
    {
        // The three lock-type states collapse into one label; unknown states pass through as they
        // are.
        var state = l.State switch
        {
            "Active" => "etkin", "Trial" => "deneme", "Restricted" => "kısıtlı", "Development" => "geliştirme",
            "Expired" => "süresi doldu", "NotActivated" => "etkinleştirilmedi",
            "Locked" or "Revoked" or "Suspended" => "kilitli",
            _ => l.State,
        };
        // Days left are appended only at 30 or fewer. For example, 12 adds " (12 gün kaldı)",
        // while 45 or null adds nothing.
        var left = l.DaysLeft is { } d && d <= 30 ? $" ({d} gün kaldı)" : "";
        return state + left;
    }
}
