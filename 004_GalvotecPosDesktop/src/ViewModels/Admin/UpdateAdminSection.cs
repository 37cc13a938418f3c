/*
 * Admin section that shows the server's update status and this till's desktop-program update, and
 * lets the operator check now, defer, schedule for the maintenance window, install now, or close
 * and update. One observable Status, filled by LoadAsync or by each command's API call inside Run,
 * drives the derived texts, and its generated notification refreshes them all. The desktop target
 * merges the optional update notice with the terminal target in Status; the notice's Changed event
 * and every load or check re-raise the desktop properties. OnStatusChanged removes a
 * pending-install message once nothing is pending.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Sunucu güncellemelerinin yönetimi ve kasa programı güncellemesinin durumu.
/// </summary>
public sealed partial class UpdateAdminSection : AdminSection
{
    public const string WindowLabel = "Bakım penceresi";

    /// <summary>Düğme ve uyarı metni aynı etiketi kullansın diye sabit.</summary>
    public const string CloseAndUpdateLabel = "Kapat ve güncelle";

    public const string DesktopNote = "Kasa programı güncellemesi internetten değil yerel sunucudan gelir ve program kapalıyken kurulur. Dosyaları Windows hizmeti değiştirir; yönetici onayı sorulmaz.";

    /// <summary>
    /// The custom formats use ':', which the culture replaces with its time separator, so a fixed
    /// culture keeps the date text the same on any machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Optional; when null, desktop readiness comes only from Status and CloseAndUpdate reports
    /// that updates are not installed in this mode instead of shutting down.
    /// </summary>
    private readonly IUpdateNotice? _desktop;
    private readonly string _localVersion;

    public UpdateAdminSection(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run,
        IUpdateNotice? desktop = null,
        string? localVersion = null)
        : base("Güncelleme", "\uE777", ctx, run)
    {
        _desktop = desktop;
        // The version is shortened once here so every comparison and displayed text uses the same
        // form; the app's own version is the fallback.
        _localVersion = UpdateReminderPolicy.ShortVersion(localVersion ?? HelpViewModel.AppVersion);
        if (_desktop is not null)
        {
            // A notice change re-raises only the four desktop properties; Status itself is not
            // reloaded.
            _desktop.Changed += (_, _) => RaiseDesktopChanged();
        }
    }

    /// <summary>Güncelleme araçları lisans durumundan etkilenmez.</summary>
    protected override bool AffectedByLicense => false;

    /// <summary>Sunucu bileşeni için bekleyen ve henüz kurulmamış paket (yoksa null).</summary>
    private UpdatePendingDto? ServerPending
        => Status is { Pending: { Component: var c } p } && string.Equals(c, "server", StringComparison.OrdinalIgnoreCase)
           && !UpdateReminderPolicy.IsAlreadyInstalled(Status, _localVersion) ? p : null;

    /// <summary>Bekleyen sunucu güncellemesi var mı?</summary>
    public bool HasPending => ServerPending is not null;

    /// <summary>Bekleyen güncellemenin kurulumunu engelleyenler.</summary>
    public IReadOnlyList<string> Blockers => HasPending ? Status!.Blockers : [];

    public bool HasBlockers => Blockers.Count > 0;

    /// <summary>Zorunlu güncellemelerde erteleme süresi daha kısadır.</summary>
    public int MaxDeferHours => ServerPending?.Mandatory == true ? 24 : 72;

    /// <summary>Kanal adını okunur metne çevirir; bilinmeyen kanal adı olduğu gibi gösterilir.</summary>
    public static string ChannelText(string? channel) => (channel ?? "")
        .Trim().ToLowerInvariant() switch
    {
        "kararli" or "kararlı" or "stable" or "" => "Kararlı kanal",
        "beta" => "Beta kanalı",
        var c => c + " kanalı"
    };

    /// <summary>
    /// Uses Status.TerminalTargetVersion if set; otherwise a pending package counts only if it is a
    /// downloaded desktop component (case-insensitive). Example: no terminal target, pending
    /// {Component "Desktop", Downloaded true, Version "2.4.0"} gives "2.4.0"; the same package
    /// while still downloading gives null.
    /// </summary>
    private string? TerminalTarget
        => Status is { } s ? s.TerminalTargetVersion ?? (s.Pending is var p && p is { Downloaded: true, Component: var c } && string.Equals(c, "desktop", StringComparison.OrdinalIgnoreCase) ? p.Version : (string?)null) : (string?)null;

    /// <summary>Hangi sürüm hangi kanaldan geliyor — tek satırda.</summary>
    public string VersionText
    {
        get
        {
            if (Status is null) return "—";
            var t = TerminalTarget;
            // The "ready version for tills" part is added only when TerminalTarget is not null.
            return $"Sunucu {UpdateReminderPolicy.ShortVersion(Status.ServerVersion)} · {ChannelText(Status.Channel)}" +
                   (t is null ? "" : $" · Kasa programları için hazır sürüm {UpdateReminderPolicy.ShortVersion(t)}");
        }
    }

    /// <summary>
    /// A null Status gives a null state and the "status unavailable" text. For Error, LastError is
    /// used first, then the first blocker, then a generic word. Enum values not listed are shown by
    /// their name.
    /// </summary>
    public string StateText => Status?.State switch
    {
        UpdateState.Idle => "Sunucu güncel — bekleyen güncelleme yok",
        UpdateState.Downloading => "Yeni sürüm indiriliyor",
        UpdateState.WaitingWindow => "Bakım penceresi bekleniyor",
        UpdateState.WaitingConditions => "Kurulum için koşullar bekleniyor",
        UpdateState.WaitingTerminals => "Önce eski kasa programları güncellenmeli",
        UpdateState.Deferred => "Ertelendi",
        UpdateState.Installing => "Kuruluyor",
        UpdateState.Error => "Hata: " + (Status.LastError ?? Status.Blockers.FirstOrDefault() ?? "bilinmeyen"),
        UpdateState.Disabled => "Güncelleme kapalı",
        null => "Durum alınamadı",
        _ => Status!.State.ToString()
    };

    /// <summary>
    /// Style key for the state banner; a missing status is shown as an error.
    /// </summary>
    public string StateKind => Status?.State switch
    {
        UpdateState.WaitingTerminals or UpdateState.WaitingConditions or UpdateState.Deferred => "Warning",
        UpdateState.Error or null => "Error",
        UpdateState.Disabled => "Neutral",
        UpdateState.Idle => "Success",
        _ => "Info"
    };

    public string PendingText
    {
        get
        {
            var p = ServerPending;
            if (p is null) return "Bekleyen sürüm yok.";
            // The label is appended only when it is non-empty and differs from the version.
            // Example: Version "3.1", Label "3.1", Mandatory, Downloaded gives "3.1 · zorunlu ·
            // indirildi". Notes go on a new line.
            return p.Version + (p.Label is { Length: > 0 } l && l != p.Version ? " · " + l : "")
                 + (p.Mandatory ? " · zorunlu" : "")
                 + (p.Downloaded ? " · indirildi" : " · indiriliyor")
                 + (p.Notes is { Length: > 0 } n ? Environment.NewLine + n : "");
        }
    }

    /// <summary>
    /// Null unless a server update is still pending, so an old deferral date disappears once the
    /// package is installed or gone.
    /// </summary>
    public string? DeferredText => HasPending && Status?.DeferredUntil is { } d
        ? "Ertelendi: " + d.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr) + " sonrasına" : null;

    /// <summary>
    /// Detail is shown only for outcomes that are not a success; a missing FromVersion is shown as
    /// "?".
    /// </summary>
    public string LastResultText => Status?.LastResult is { } r
        ? $"{r.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr)} · {ComponentText(r.Component)} {r.FromVersion ?? "?"} → {r.ToVersion} · {OutcomeText(r.Outcome)}" +
          (r.Detail is { Length: > 0 } d && !IsSuccess(r.Outcome) ? " (" + d + ")" : "")
        : "—";

    /// <summary>
    /// Both spellings of success that OutcomeText also maps to "installed" count here.
    /// </summary>
    private static bool IsSuccess(string outcome) => outcome is "Succeeded" or "installed";

    private static string ComponentText(string component) => component switch
    {
        "server" => "Sunucu",
        "desktop" => "Kasa programı",
        "setup-tools" => "Kurulum aracı",
        _ => component
    };

    /// <summary>
    /// Outcome codes not listed are shown unchanged.
    /// </summary>
    public static string OutcomeText(string outcome) => outcome switch
    {
        "Succeeded" or "installed" => "kuruldu",
        "deferred" => "ertelendi",
        "failed" => "kurulamadı",
        "rolled_back" => "kurulamadı, önceki sürüme dönüldü",
        "rejected" => "reddedildi",
        "downloaded" => "indirildi",
        _ => outcome
    };

    public string LastCheckText => Status?.LastCheckAt is { } c ? c.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr) : "—";

    public string LocalVersion => _localVersion;

    /// <summary>
    /// Bu kasaya kurulmaya hazır, yerel sürümden yeni masaüstü sürümü. İki kaynaktan: güncelleme bildirimi (<see cref="_desktop"/>)
    /// ya da sunucu durumundaki kasa programı hedef sürümü (<see cref="TerminalTarget"/>).
    /// </summary>
    public string? DesktopTargetVersion
    {
        get
        {
            // Keeps the newest candidate that is newer than the local version. Example: local 2.3,
            // notice offering 2.5, TerminalTarget 2.4: 2.5 is taken first, and 2.4 is newer than
            // local but not newer than 2.5, so the result stays 2.5.
            string? best = null;
            static void Consider(string? v, string local, ref string? acc)
            {
                if (UpdateReminderPolicy.IsNewer(v, local)
                    && (acc is null || UpdateReminderPolicy.IsNewer(v, acc)))
                    acc = UpdateReminderPolicy.ShortVersion(v);
            }
            // The notice is considered only while it reports an available update.
            if (_desktop is { IsAvailable: true }) Consider(_desktop.Version, _localVersion, ref best);
            Consider(TerminalTarget, _localVersion, ref best);
            return best;
        }
    }

    public bool DesktopUpdateAvailable => DesktopTargetVersion is not null;

    /// <summary>Sunucu sürümü bu kasadan yeni ama henüz hazır bir kasa programı güncellemesi yok mu?</summary>
    private bool DesktopBehindServer
        => !DesktopUpdateAvailable && UpdateReminderPolicy.IsNewer(Status?.ServerVersion, _localVersion);

    /// <summary>Kurulumdan sonra program kendiliğinden yeniden açılabilecek mi?</summary>
    private bool WillRelaunch => _desktop?.CanRelaunch == true;

    public string DesktopText
    {
        get
        {
            // Three cases: a ready target, a server newer than this till without a ready package,
            // or up to date.
            var t = DesktopTargetVersion;
            if (t is null)
                return DesktopBehindServer
                    ? $"Kasa programı {_localVersion}, sunucu {UpdateReminderPolicy.ShortVersion(Status!.ServerVersion)}. Kasa programı güncellemesi hazırlanıyor; hazır olunca burada “{CloseAndUpdateLabel}” düğmesi çıkar."
                    : $"Kasa programı güncel ({_localVersion}).";
            return $"Kasa programı {_localVersion} — {t} hazır. Programı kapatın; kendiliğinden kurulur (yaklaşık 1 dk)" + (WillRelaunch ? " ve yeniden açılır." : ", sonra yeniden açın.");
        }
    }
    /// <summary>
    /// Warning when a package is ready, Info when the server is ahead but nothing is ready yet,
    /// otherwise Success.
    /// </summary>
    public string DesktopKind => DesktopUpdateAvailable ? "Warning" : DesktopBehindServer ? "Info" : "Success";

    /// <summary>
    /// The desktop properties also depend on the notice, which the Status notification does not
    /// cover, so load, check and notice changes raise them here.
    /// </summary>
    private void RaiseDesktopChanged()
    {
        OnPropertyChanged(nameof(DesktopTargetVersion));
        OnPropertyChanged(nameof(DesktopUpdateAvailable));
        OnPropertyChanged(nameof(DesktopText));
        OnPropertyChanged(nameof(DesktopKind));
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        Status = await Ctx.Api.GetUpdateStatusAsync(ct);
        RaiseDesktopChanged();
        // The notice refresh is started without awaiting, so the load does not wait for it; its
        // result arrives through the Changed event.
        if (_desktop is { } n) _ = RefreshNoticeAsync(n);
    }

    /// <summary>
    /// Uses CancellationToken.None, so the refresh is not tied to the cancellation of the load that
    /// started it.
    /// </summary>
    private static async Task RefreshNoticeAsync(IUpdateNotice notice)
    {
        try
        {
            await notice.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Http.HttpRequestException or System.IO.IOException or InvalidOperationException)
        {
            /* Bildirim yenilenemezse önceki görünüm kalır. */
        }
    }

    /// <summary>
    /// The first selection does the initial load; later selections reload through Run.
    /// </summary>
    public override Task OnSelectedAsync() =>
        IsLoaded ? Run(LoadAsync) : EnsureLoadedAsync();

    [RelayCommand]
    private Task ReloadAsync() => Run(LoadAsync);

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // Status is set inside Run; the result message is written only when Run reports success
        // and a status came back.
        if (await Run(async ct => Status = await Ctx.Api.CheckUpdateNowAsync(ct))
            && Status is { } s)
            Message = CheckResultText(s, _localVersion);
        // Desktop properties are re-raised even if the check failed.
        RaiseDesktopChanged();
        if (_desktop is { } n) _ = RefreshNoticeAsync(n);
    }

    /// <summary>
    /// Precedence: disabled, then any LastError text, then a pending package not already installed
    /// (desktop, server downloaded, or server still downloading), otherwise "no new version".
    /// </summary>
    public static string CheckResultText(UpdateStatusDto s, string? localDesktopVersion = null)
        => s.State == UpdateState.Disabled ? "Otomatik güncelleme bu kurulumda kapalı."
            : s.LastError is { Length: > 0 } e ? e
            : s.Pending is { } p && !UpdateReminderPolicy.IsAlreadyInstalled(s, localDesktopVersion)
                ? (string.Equals(p.Component, "desktop", StringComparison.OrdinalIgnoreCase)
                    ? $"Kasa programı için Lokmo {p.Version} hazır; program kapanınca kurulur."
                    : (p.Downloaded ? $"Lokmo {p.Version} bulundu ve hazır; bakım penceresinde ya da \"Şimdi kur\" ile kurulur."
                       : $"Lokmo {p.Version} bulundu, indiriliyor."))
                : "Bulutta yeni sürüm yok.";

    [RelayCommand]
    private async Task DeferAsync()
    {
        if (!HasPending) return;
        // Example: DeferHours 100 on a mandatory update becomes 24; 0 becomes 1. The clamped value
        // is written back so the field shows what was sent.
        var hours = Math.Clamp(DeferHours, 1, MaxDeferHours);
        DeferHours = hours;
        if (await Run(async ct => { Status = await Ctx.Api.DeferUpdateAsync(hours, ct); }))
            Saved();
    }

    [RelayCommand]
    private async Task InstallNowAsync()
    {
        if (!HasPending) return;
        if (!await Ctx.Dialogs.ConfirmAsync(
                "Sunucuyu şimdi güncelle",
                "Sunucu güncellemesi bakım penceresi beklenmeden kurulur. Açık adisyon, süren ÖKC işi ya da yoldaki paket siparişi varsa bunlar bitene kadar yine bekler. Devam edilsin mi?",
                "Şimdi kur", "Vazgeç", false)) return;
        // The message is set only if the update is still pending after the call, and it is
        // remembered so OnStatusChanged can clear it later.
        if (await Run(async ct => Status = await Ctx.Api.InstallUpdateNowAsync(ct)) && HasPending)
            Message = _pendingMessage = HasBlockers
                ? "Kurulum istendi; engeller kalkınca başlayacak."
                : "Kurulum başlatıldı.";
    }

    [RelayCommand]
    private async Task TonightAsync()
    {
        if (!HasPending) return;
        // Same pattern as install: the message names the maintenance window from the new status
        // and is remembered for clearing.
        if (await Run(async ct => Status = await Ctx.Api.ScheduleUpdateTonightAsync(ct)) && HasPending)
            Message = _pendingMessage = "Bakım penceresinde kurulacak (" + Status?.MaintenanceWindow + ").";
    }

    [RelayCommand]
    private async Task CloseAndUpdateAsync()
    {
        var target = DesktopTargetVersion;
        if (target is null) return;
        // Open work taken from the status is listed in the confirmation so the operator knows it
        // stays on the server.
        var work = Status is { } st ? UpdateReminderPolicy.WorkBlockers(st) : (IReadOnlyList<string>)[];
        var relaunch = WillRelaunch;
        var msg = (work.Count > 0
                       ? $"Şu an açık iş var: {string.Join(", ", work)}. Bunlar sunucuda kalır; güncellemeden sonra kaldığınız yerden devam edersiniz.{Environment.NewLine}{Environment.NewLine}"
                       : "")
                  + $"Kasa programı kapanacak ve Lokmo {target} kurulacak. Güncelleme birkaç dakika sürebilir. "
                  + (relaunch
                      ? "Program kendiliğinden açılmazsa masaüstündeki Lokmo simgesinden açın."
                      : "Kurulum bitince programı yeniden açın.");
        if (!await Ctx.Dialogs.ConfirmAsync(
                "Kapat ve güncelle",
                msg,
                "Kapat ve güncelle", "Vazgeç", false)) return;
        // Checked after the confirmation, so the dialog is still shown in this mode.
        if (_desktop is null)
        {
            Message = "Bu çalışma kipinde (demo) güncelleme kurulmaz.";
            return;
        }
        // If triggering fails, the app stays open and the operator is told to close it manually.
        if (!_desktop.TriggerNow())
        {
            Message = "Güncelleme şu an başlatılamadı. Programı kapatın; güncelleme kapanınca yeniden denenir.";
            return;
        }
        if (relaunch) _desktop.StartRelaunch(); // sırayı yolladıktan SONRA (yoksa açılan eski sürüm hâlâ dosyaların üstündedir).
        // Runs only after a successful trigger; the property allows tests to replace the real
        // shutdown.
        Shutdown();
    }

    /// <summary>Programı kapatan eylem; testlerde değiştirilebilir.</summary>
    public Action Shutdown { get; init; } = () => System.Windows.Application.Current?.Shutdown(0);

    /// <summary>
    /// Holds the last message set by install or tonight, so only that message is cleared
    /// automatically.
    /// </summary>
    private string? _pendingMessage;

    /// <summary>Bekleyen güncelleme kalmayınca ona ait mesaj kaldırılır.</summary>
    partial void OnStatusChanged(UpdateStatusDto? value)
    {
        // Clears Message only if it is still the remembered one, so a newer message from another
        // action is kept.
        if (!HasPending && _pendingMessage is not null && Message == _pendingMessage) Message = null;
        if (!HasPending) _pendingMessage = null;
    }

    /// <summary>
    /// Every Status-derived property is listed here; DeferHours is separate and not refreshed by a
    /// Status change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(StateKind), nameof(PendingText),
        nameof(HasPending), nameof(Blockers), nameof(HasBlockers), nameof(DeferredText), nameof(LastResultText), nameof(LastCheckText), nameof(MaxDeferHours),
        nameof(VersionText), nameof(DesktopTargetVersion), nameof(DesktopUpdateAvailable), nameof(DesktopText), nameof(DesktopKind))]
    private UpdateStatusDto? _status;

    [ObservableProperty]
    private int _deferHours = 24;
}
