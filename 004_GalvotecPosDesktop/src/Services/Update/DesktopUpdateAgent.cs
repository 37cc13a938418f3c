/*
 * Runs as a hosted background service that polls the store server for a newer till version and
 * publishes the offer through IUpdateNotice properties and the Changed event. ExecuteAsync waits
 * FirstDelay, then calls PollOnceAsync every Interval until the host stops it. SetOffer is the
 * single place that rewrites the offer state. At shutdown, StopAsync may run one short last poll
 * and then fires the update task trigger if an offer is known and InstallOnExit is set. Relaunch
 * calls pass straight through to the trigger.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Galvotec.Pos.Contracts.Update;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>
/// Kasa yazılımının otomatik güncelleme ajanı. Arka plan servisi olarak
/// mağaza sunucusunu belirli aralıklarla yoklar, yeni sürüm bilgisini
/// <see cref="IsAvailable"/> + <see cref="Changed"/> ile ilan eder ve
/// çıkışta (<see cref="InstallOnExit"/>) güncelleme görevini tetikler.
/// </summary>
public sealed partial class DesktopUpdateAgent : BackgroundService, IUpdateNotice
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<DesktopUpdateAgent> _log;
    private readonly IUpdateTaskTrigger _trigger;
    private readonly Func<ISettingsStore, HttpMessageHandler> _handlerFactory;
    private readonly string _currentVersion;

    // Son yoklamanın zamanı.
    private DateTimeOffset _lastPollAt = DateTimeOffset.MinValue;

    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan FirstDelay { get; init; } = TimeSpan.FromSeconds(30);

    public DesktopUpdateAgent(
        ISettingsStore settings,
        ILogger<DesktopUpdateAgent> log,
        IUpdateTaskTrigger trigger,
        Func<ISettingsStore, HttpMessageHandler>? handlerFactory = null,
        string? currentVersion = null)
    {
        _settings = settings;
        _log = log;
        _trigger = trigger;
        _handlerFactory = handlerFactory ?? (s => PosHttpHandlerFactory.Create(s));
        // Defaults to the running assembly's version, which StartRelaunch hands to the updater as
        // the version being left.
        _currentVersion = currentVersion ?? CurrentVersion();
    }

    /// <summary>Çalışan kasanın yüklü sürümü (güncelleyiciye aktarılır).</summary>
    public static string CurrentVersion()
    {
        Version? v = typeof(DesktopUpdateAgent).Assembly.GetName().Version;
        return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    public bool IsAvailable { get; private set; }
    public string? Version { get; private set; }
    public string? Label { get; private set; }
    public bool Mandatory { get; private set; }
    public string? Message { get; private set; }
    public UpdateStatusDto? ServerStatus { get; private set; }

    // Yeni sürüm varsa çıkışta kur (varsayılan).
    public bool InstallOnExit { get; set; } = true;

    public event EventHandler? Changed;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Güncelleyicinin yeniden başlatma yeteneği önceden bir kez okunur.
        _ = _trigger.CanRelaunch;
        try
        {
            // A stop requested during the first delay ends the service quietly, with no poll at
            // all.
            await Task.Delay(FirstDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }

        // Each pass polls first and then waits, so polls are Interval apart after the first one;
        // cancellation during the wait leaves the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            try
            {
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Güncelleme hazır mesajı.</summary>
    public static string ReadyMessage(string label, bool mandatory)
    {
        // The mandatory flag only picks the prefix; the label is inserted as given, e.g. label
        // "1.2.0", not mandatory → "Otomatik kurulmuştur. Yeni sürüm: 1.2.0 — …".
        return (mandatory ? "Otomatik kurulmuştur. Zorunlu güncelleme" : "Otomatik kurulmuştur. Yeni sürüm")
            + ": " + label + " — kasa şu an kendi kendini güncellemeye hazır.";
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Teklif durumunu günceller; değişiklik varsa <see cref="Changed"/> yayınlanır.</summary>
    private void SetOffer(bool available, string? version, string? label, bool mandatory, string? message)
    {
        // Only availability, version and message count as a change; a new Label or Mandatory alone
        // is stored but raises no Changed event.
        bool changed = available != IsAvailable || version != Version || message != Message;
        IsAvailable = available; Version = version; Label = label; Mandatory = mandatory; Message = message;
        if (changed)
        {
            if (available) _log.LogInformation("Mağaza yeni sürüm yayınladı: {Sürüm}", version);
            // Handlers run synchronously on whichever thread called SetOffer.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool TriggerNow() => _trigger.Trigger();

    public Task RefreshAsync(CancellationToken ct) => PollOnceAsync(ct);
    public bool CanRelaunch => _trigger.CanRelaunch;
    public bool StartRelaunch() => _trigger.StartRelaunch(_currentVersion);
    public Task<bool> CanRelaunchAsync(TimeSpan wait) => _trigger.CanRelaunchAsync(wait);

    /// <summary>
    /// The order matters: the extra poll can turn IsAvailable on, and only then is the trigger
    /// fired, before base.StopAsync cancels the background loop. A _lastPollAt still at MinValue
    /// always passes the 30-second age test.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Son yoklama 30 sn'den eskiyse kapanışta kısa bir tur daha.
        if (!IsAvailable && InstallOnExit && DateTimeOffset.UtcNow - _lastPollAt > TimeSpan.FromSeconds(30))
        {
            using CancellationTokenSource quick = new(TimeSpan.FromSeconds(2.5));
            // The last-minute poll is capped at 2.5 seconds; a timeout is swallowed so shutdown
            // goes on either way.
            try { await PollOnceAsync(quick.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* best-effort son dakika */ }
        }
        if (IsAvailable && InstallOnExit)
        {
            _log.LogInformation("Kapanışta güncelleme tetikleniyor: {Sürüm}", Version);
            _trigger.Trigger();
        }
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
