/*
 * Keeps one caller-ID source running as a hosted background service and records the calls it
 * identifies. In AndroidPhone mode it opens no local source and instead accepts calls and
 * heartbeats pushed by a bridge. ExecuteAsync loads the settings once after a short start delay,
 * then runs maintenance on every timer tick. ReloadAsync, serialized by a one-slot semaphore,
 * tears down the old reception before building a new one. Local events, bridge calls and test
 * calls all end in RecordCallAsync, which saves through IncomingCallService in a fresh scope.
 */
using System.Collections.Concurrent;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Pos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.CallerId;

/// <summary>
/// Çağrı kimliği kaynağını ayakta tutan barındırıcı. Kaynak seçimi ayarlardan okunur; köprü
/// modunda çağrılar ve köprü nabzı ağ uçlarından gelir. Periyodik bakım kaçırılan çağrıları
/// işaretler ve eski çağrıları temizler.
/// </summary>
public sealed class CallerIdHost : BackgroundService
{
    /// <summary>
    /// Tick period of the maintenance loop. It is read once when the PeriodicTimer is created, so
    /// changing it after ExecuteAsync has started does not affect that loop.
    /// </summary>
    internal static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Minimum gap between retention sweeps unless a purge is forced.
    /// </summary>
    private static readonly TimeSpan PurgeEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// A bridge whose last heartbeat is older than this counts as not alive in Status.
    /// </summary>
    public static readonly TimeSpan BridgeTimeout = TimeSpan.FromSeconds(90);

    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<CallerIdHost> _logger;
    /// <summary>
    /// Single-slot lock so that concurrent reloads cannot interleave teardown and setup.
    /// </summary>
    private readonly SemaphoreSlim _reload = new(1, 1);

    private CallerIdSettingsDto _settings = new();
    private CallReceptionService? _reception;
    private ICallerIdSource? _activeSource;
    private string? _lastError;
    private DateTimeOffset? _lastCallAt;
    /// <summary>
    /// Starting at MinValue makes the first maintenance pass run a retention sweep.
    /// </summary>
    private DateTimeOffset _lastPurge = DateTimeOffset.MinValue;

    /// <summary>Köprünün son geçerli heartbeat'i: (geliş anı sunucu saatiyle, tutuculuk bayrağı).</summary>
    private (DateTimeOffset ReceivedAt, bool RoleHeld)? _bridgeHeartbeat;

    /// <summary>Köprünün zaten kabul ettiği çağrılar: CallKey → alındığı anın sunucu saati.
    /// İlk alımdan on dakika sonra temizlenir.</summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _seenBridgeCalls = new();

    /// <summary>Köprüden son kabul edilen numara ve anı; aynı numaranın kısa sürede ikinci kez
    /// kaydolmasını önler.</summary>
    private (string Number, DateTimeOffset Accepted)? _lastBridgeNumber;

    public CallerIdHost(IServiceScopeFactory scopes, TimeProvider time, ILogger<CallerIdHost> logger)
    {
        _scopes = scopes;
        _time = time;
        _logger = logger;
    }

    /// <summary>Etkin kaynağın durumu; köprü modunda son heartbeat'e göre hesaplanır.</summary>
    public CallerIdStatusDto Status
    {
        get
        {
            // Outside bridge mode, Running reflects the local source, which is false when no
            // source was started (disabled or failed to open).
            if (_settings.Source != CallerIdSourceKind.AndroidPhone)
                return new CallerIdStatusDto(_settings.Enabled, _settings.Source, _activeSource?.IsRunning ?? false, _lastError, _lastCallAt);

            var heartbeat = _bridgeHeartbeat;
            // The comparison is inclusive: a heartbeat 90 seconds old still counts as alive, one
            // 91 seconds old does not.
            var alive = heartbeat is { } hb && _time.GetUtcNow() - hb.ReceivedAt <= BridgeTimeout;
            // Error priority: disabled gives no error, a stale or missing heartbeat gives the
            // no-signal message, and a live bridge that does not hold the role gives the line
            // message.
            var error = !_settings.Enabled ? null
                : !alive ? "Köprüden sinyal alınmıyor."
                : heartbeat is { RoleHeld: false } ? "Köprü çağrı hattını tutmuyor."
                : null;
            // A live bridge without the role still reports Running; only the error text changes.
            return new CallerIdStatusDto(_settings.Enabled, _settings.Source, _settings.Enabled && alive, error, _lastCallAt);
        }
    }

    /// <summary>Köprü nabzını sunucu saatiyle kaydeder.</summary>
    public void BridgeHeartbeat(Guid deviceId, BridgeHeartbeatRequest r)
    {
        // Stamped with the server clock rather than the bridge's, so device clock skew cannot
        // affect the timeout check.
        _bridgeHeartbeat = (_time.GetUtcNow(), r.RoleHeld);
    }

    /// <summary>Köprüden gelen çağrıyı tekilleştirip kaydeder.</summary>
    /// <returns>Köprü modu etkinse <c>true</c>.</returns>
    public async Task<bool> AcceptBridgeCallAsync(Guid deviceId, BridgeCallRequest r, CancellationToken ct)
    {
        // A false result tells the caller the call was refused because bridge mode is off.
        if (!_settings.Enabled || _settings.Source != CallerIdSourceKind.AndroidPhone) return false;

        var now = _time.GetUtcNow();
        // An accepted call also counts as a heartbeat. It keeps the previous RoleHeld value, or
        // assumes true when no heartbeat has arrived yet.
        _bridgeHeartbeat = (now, _bridgeHeartbeat?.RoleHeld ?? true);
        // Pruning runs before the lookup, so the same CallKey sent again more than ten minutes
        // later is treated as a new call.
        foreach (var key in _seenBridgeCalls.Where(k => now - k.Value > TimeSpan.FromMinutes(10)).Select(k => k.Key).ToList())
        {
            _seenBridgeCalls.TryRemove(key, out _);
        }
        // TryAdd is atomic, so two simultaneous deliveries of one CallKey record it once. The
        // duplicate is still acknowledged with true.
        if (!_seenBridgeCalls.TryAdd(r.CallKey, now)) return true; // zaten görüldü

        // A null number becomes empty so the repeat check below can compare it.
        var number = r.Number?.Trim() ?? string.Empty;
        // Second guard for retries with a different CallKey. The skipped call's key stays in the
        // seen set.
        if (_lastBridgeNumber is var (lastNumber, lastAccepted)
            && number == lastNumber
            && now - lastAccepted < LineCallerIdSource.DuplicateWindow) return true; // aynı numara kısa sürede tekrar geldi
        // Kept so the catch block can restore the repeat guard.
        var previousBridgeNumber = _lastBridgeNumber;
        _lastBridgeNumber = (number, now);

        // Duration makes the skew check symmetric. A bridge time 4 minutes off is kept; 15 minutes
        // off, or unset, falls back to server now.
        var receivedAt = r.ReceivedAt != default && (now - r.ReceivedAt).Duration() <= TimeSpan.FromMinutes(10) // saat ~10 dakikadan farklıysa sunucu saati kullanılır
            ? r.ReceivedAt
            : now;
        try
        {
            await using var reception = new CallReceptionService(new SimulatedCallerIdSource(_time),
                new AddressBook(new DbAddressBookStore(_scopes), _time), null);
            var info = await reception.HandleAsync(new IncomingCall(1, number, receivedAt), ct);
            await RecordCallAsync(info, false, ct);
        }
        catch
        {
            // The call was not recorded, so a retry of the same call must be accepted again.
            _seenBridgeCalls.TryRemove(r.CallKey, out _);
            _lastBridgeNumber = previousBridgeNumber;
            throw;
        }
        return true;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during this delay lands in the outer catch and ends the service
            // quietly.
            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken); // açılışta diğer hizmetler yerleşsin
            using var tick = new PeriodicTimer(Interval);
            // Reload is retried on each tick until it succeeds. ReloadAsync handles source-open
            // failures itself, so only failures such as reading settings cause a retry.
            var loaded = false;
            // A do-while loop runs the first pass immediately instead of waiting one interval.
            do
            {
                try
                {
                    if (!loaded)
                    {
                        await ReloadAsync(stoppingToken);
                        loaded = true;
                    }
                    // Non-cancellation errors are logged and the loop continues on the next tick.
                    await RunMaintenanceAsync(_time.GetUtcNow(), stoppingToken, false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Çağrı kimliği döngüsü hata verdi"); }
            }
            while (await tick.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Hizmeti durdurur ve çalışan çağrı kimliği kaynağını kapatır.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The loop is cancelled and awaited first, then the source is closed.
        await base.StopAsync(cancellationToken);
        await StopReceptionAsync();
    }

    /// <summary>Ayarları yeniden okuyup kaynağı kurar; önceki kaynak her durumda kapatılır.</summary>
    public async Task ReloadAsync(CancellationToken ct)
    {
        await _reload.WaitAsync(ct);
        try
        {
            // The old source is closed before the settings are read, so a failed read leaves no
            // source running.
            await StopReceptionAsync();
            using (var scope = _scopes.CreateScope())
            {
                _settings = await CallerIdSettingsStore.GetAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(), ct);
            }
            // Clearing the heartbeat means a bridge must report again before Status shows it
            // alive.
            _lastError = null;
            _bridgeHeartbeat = null;

            // Bridge mode needs no local source; its calls arrive through AcceptBridgeCallAsync.
            if (!_settings.Enabled || _settings.Source == CallerIdSourceKind.AndroidPhone) return;

            var parser = new CallerIdLineParser(_settings.LinePattern, _settings.IgnorePattern);
            ICallerIdSource source = _settings.Source switch
            {
                CallerIdSourceKind.SerialLine => new SerialLineCallerIdSource(
                    _settings.SerialPort ?? "Seri port seçilmedi.",
                    _settings.BaudRate, parser, _time),
                CallerIdSourceKind.UdpBroadcast => new UdpCallerIdSource(_settings.UdpPort, parser, _time),
                _ => new SimulatedCallerIdSource(_time)
            };
            var reception = new CallReceptionService(source,
                new AddressBook(new DbAddressBookStore(_scopes), _time), null);
            // The handler is attached before StartAsync so calls identified right after start are
            // recorded.
            reception.CallIdentified += OnCallIdentified;
            try
            {
                await reception.StartAsync(ct);
                // The fields are set only after a successful start; on failure they stay null and
                // Status shows not running with the error.
                _activeSource = source;
                _reception = reception;
                _logger.LogInformation("Çağrı kimliği kaynağı etkin: {Source}", source.Name);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // This text is what Status reports as the last error.
                _lastError = source.Name + " açılamadı: " + ex.Message;
                _logger.LogWarning(ex, "Çağrı kimliği kaynağı {Source} açılamadı", source.Name);
                await reception.DisposeAsync();
            }
        }
        finally { _reload.Release(); }
    }

    /// <summary>Etkin çağrı kimliği kaynağını kapatır; kapatma hatası loglanır.</summary>
    private async Task StopReceptionAsync()
    {
        // The fields are cleared before disposal, so a failing dispose leaves no stale reference
        // behind.
        var r = _reception;
        _reception = null;
        _activeSource = null;
        if (r is null) return;
        try
        {
            await r.DisposeAsync();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Çağrı kimliği kaynağı kapatılamadı"); }
    }

    private Task OnCallIdentified(CallScreenInfo info) => HandleIdentifiedCallAsync(info, false);

    /// <summary>Kaynağın tanıdığı çağrıyı kaydeder; hata loglanır, kaynağa yansıtılmaz.</summary>
    private async Task HandleIdentifiedCallAsync(CallScreenInfo info, bool isTest)
    {
        try
        {
            // Not tied to any caller's token. Swallowing errors keeps the source's event
            // invocation unaffected.
            await RecordCallAsync(info, isTest, CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Çağrı ekranı istemciye gönderilemedi"); }
    }

    /// <summary>Son çağrı anını günceller ve çağrıyı kaydeder.</summary>
    private async Task<IncomingCallDto> RecordCallAsync(CallScreenInfo info, bool isTest, CancellationToken ct)
    {
        // Updated before the save, so the last-call time advances even if saving fails.
        _lastCallAt = info.Call.ReceivedAt;
        // Each save gets its own scope, and the scope's services are disposed afterwards.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IncomingCallService>().IncomingCallAsync(info, ct, isTest);
    }

    /// <summary>Test çağrısı üretir; numara verilmezse kayıtlı bir test numarası seçilir.</summary>
    public async Task<IncomingCallDto> SimulateAsync(string? phone, int line, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            using var scope = _scopes.CreateScope();
            phone = await scope.ServiceProvider.GetRequiredService<IncomingCallService>().GetCallerIdModeAsync(ct);
        }
        var source = new SimulatedCallerIdSource(_time);
        await using var reception = new CallReceptionService(source,
            new AddressBook(new DbAddressBookStore(_scopes), _time), null);
        // A line outside 1–99 becomes 1; for example, 0 or 120 gives 1, while 7 stays 7.
        var info = await reception.HandleAsync(new IncomingCall(line >= 1 && line <= 99 ? line : 1, phone, _time.GetUtcNow()), ct);
        // Marked as a test. Unlike event-driven calls, errors reach the caller.
        return await RecordCallAsync(info, true, ct);
    }

    /// <summary>Kaçırılan çağrıları işaretler; saatte bir eski çağrıları temizler.</summary>
    public async Task RunMaintenanceAsync(DateTimeOffset now, CancellationToken ct, bool forcePurge = false)
    {
        using var scope = _scopes.CreateScope();
        var calls = scope.ServiceProvider.GetRequiredService<IncomingCallService>();
        // Missed calls are marked on every pass; only the purge is rate-limited.
        await calls.MarkMissedCallsAsync(now, ct);
        if (forcePurge || now - _lastPurge >= PurgeEvery)
        {
            // Stamped before the sweep, so a failing sweep waits a full hour before the next try
            // rather than retrying every tick.
            _lastPurge = now;
            var removed = await calls.RetentionSweepAsync(now, ct);
            if (removed > 0) _logger.LogInformation("Bir saatten eski {Count} çağrı temizlendi", removed);
        }
    }
}
