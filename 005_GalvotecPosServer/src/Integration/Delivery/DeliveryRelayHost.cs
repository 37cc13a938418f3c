/*
 * Keeps one delivery relay client running in the background and routes what it receives into the
 * order pipeline. A reconnect loop checks every 30 seconds whether the feature is enabled,
 * licensed and configured. It builds the client from options, a stored secret and a device token
 * provider when one is wanted, and disposes it when those conditions lapse. A separate monitor
 * loop watches the client's pending outbox count and raises or clears a stuck alert, written as an
 * audit row and published as a realtime event. Incoming relay events are each handled in their own
 * DI scope by DeliveryOrderService. A semaphore serializes attaching and disposing the client, and
 * a lock guards the stuck-queue state that CheckStuckAsync and QueueInfo share.
 */
using System.Net.Http.Headers;
using System.Threading;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Data;
using Galvotec.Pos.Data.Auditing;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Delivery;

/// <summary>
/// DeliveryRelayClient-i arxa fonda saxlayan outbound host: açarlar etibarlı sistem
/// açarlıq yaddaşından, token cihaz token mübadiləsindən gəlir; əldə olan hər sifariş
/// normal <see cref="DeliveryOrderService"/> boru kəmərinə keçir. Yeni sifariş siqnalı
/// REALTIME-dir — növbəti sorğunu gözləmir.
/// </summary>
public sealed class DeliveryRelayHost : BackgroundService, IDeliveryRelay
{
    /// <summary>
    /// The same key serves as the secret namespace and as the TLS policy name.
    /// </summary>
    private const string SecretsNamespace = "delivery";
    private const string CloudPolicyName = "delivery";
    private const string NotConfiguredMessage = "Cloudline Delivery relay is not configured.";

    private readonly IOptionsMonitor<DeliveryOptions> _options;
    private readonly IntegrationSecrets _secrets;
    private readonly ServerLicense _license;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<DeliveryRelayHost> _logger;
    private readonly string _dataPath;
    private readonly CloudTlsHandlerFactory _tls;
    private readonly PosEventPublisher _events;
    /// <summary>
    /// One-slot semaphore: every write to _client, _tokens and _external happens inside
    /// DisposeClientAsync or AttachAsync while it is held, so attach and stop never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _queueSince, _lastPending and _stuckRaised, which the monitor loop writes and
    /// QueueInfo reads.
    /// </summary>
    private readonly object _stuckLock = new();

    /// <summary>
    /// Null means no relay. The outbound methods and the status properties read this field without
    /// taking the gate.
    /// </summary>
    private DeliveryRelayClient _client;
    /// <summary>
    /// Token provider owned by an internally built client, disposed with it; null for an attached
    /// external client.
    /// </summary>
    private IDisposable _tokens;
    /// <summary>
    /// True while the client came in through the public AttachAsync; the reconnect loop and
    /// ReconnectNowAsync then leave it alone.
    /// </summary>
    private bool _external;
    /// <summary>
    /// Start of the current streak of a non-empty outbox; reset whenever the queue empties or
    /// shrinks.
    /// </summary>
    private DateTimeOffset? _queueSince;
    /// <summary>
    /// Outbox count from the previous check; a lower count now counts as progress and restarts the
    /// streak.
    /// </summary>
    private int _lastPending;
    private bool _stuckRaised;

    public DeliveryRelayHost(
        IOptionsMonitor<DeliveryOptions> options, IntegrationSecrets secrets,
        ServerLicense license, IServiceScopeFactory scopes, ILoggerFactory loggers,
        DataDirectory dataDirectory, CloudTlsHandlerFactory tls, PosEventPublisher events)
    {
        _options = options;
        _secrets = secrets;
        _license = license;
        _scopes = scopes;
        _loggers = loggers;
        _logger = loggers.CreateLogger<DeliveryRelayHost>();
        _dataPath = dataDirectory.Path;
        _tls = tls;
        _events = events;
    }

    /// <summary>
    /// Returns all nulls when the outbox is empty. Otherwise it returns the streak start, and fills
    /// the stuck fields only once an alert has been raised. Example: streak began at 10:00, alert
    /// raised, now 10:07:40 gives StuckMinutes 7, because the cast truncates.
    /// </summary>
    public (DateTimeOffset? QueueSince, DateTimeOffset? StuckSince, int? StuckMinutes) QueueInfo(
        DateTimeOffset now)
    {
        if (PendingOutbox == 0)
        {
            return (null, null, null);
        }

        lock (_stuckLock)
        {
            var stuckMinutes = _stuckRaised && _queueSince is { } since
                ? (int)(now - since).TotalMinutes
                : (int?)null;
            return (_queueSince, _stuckRaised ? _queueSince : null, stuckMinutes);
        }
    }

    /// <summary>Relay yenicə qoşuldu (ağ keçid) — advisory resync tetikləyicisi.</summary>
    public event Action Connected;

    /// <summary>Cloud-da lokal availability bəyanı qəbul edilmədi.</summary>
    public event Func<RelayItemAvailabilityFailedEnvelope, Task> ItemAvailabilityFailed;

    /// <summary>
    /// With no client these read as Disconnected, not running and zero pending.
    /// </summary>
    public RelayConnectionState State => _client?.State ?? RelayConnectionState.Disconnected;
    public bool IsRunning => _client is not null;
    public int PendingOutbox => _client?.PendingOutboxCount ?? 0;

    /// <summary>Cihaz credential-ı saxlanmışdırsa, relay konfiqurasiya olunub.</summary>
    public bool IsConfigured
    {
        get
        {
            var options = _options.CurrentValue;
            // Needs a device id and a secret stored under the name that DeviceSecret holds. The
            // option value is a key into the secret store, not the secret itself.
            return !string.IsNullOrWhiteSpace(options.DeviceId) &&
                   _secrets.Has(SecretsNamespace, options.DeviceSecret);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        /* STUCK-OUTBOX MONİTORU connect dövründən ASILI deyil — relay offline qalsa belə
         * növbə yoxlanır. */
        var monitor = MonitorStuckAsync(stoppingToken);

        // The monitor task is started without await so it runs alongside this loop. The loop
        // returns only after cancellation, and the monitor then ends on the same token.
        await ReconnectLoopAsync(stoppingToken);
        await monitor;
    }

    private async Task MonitorStuckAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Interval clamped to 1–600 seconds, so 0 becomes 1 s and 3600 becomes 600 s. The
                // delay comes first, so the first check happens one interval after start.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Clamp(_options.CurrentValue.StuckCheckSeconds, 1, 600)),
                    stoppingToken);
            }
            catch (OperationCanceledException) { return; }
            try
            {
                // A failed check is only logged at debug level and the next pass tries again.
                await CheckStuckAsync(DateTimeOffset.UtcNow);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Dostavka növbəsinin yoxlanması alınmadı."); }
        }
    }

    /// <summary>Növbə ilişib qalıbsa və ya yenidən təmizlənibsə — relay offline qalsa belə —
    /// bunu EKRANDA göstərmək üçün: audit «Sistem» sətri + SignalR event.</summary>
    public async Task CheckStuckAsync(DateTimeOffset now)
    {
        // Read outside the lock; the count can change before the lock is taken, and the next pass
        // sees the newer value.
        int open = PendingOutbox;
        bool online = State == RelayConnectionState.Connected;
        Galvotec.Pos.Contracts.Realtime.DeliveryRelayStuckEvent raise = null;
        lock (_stuckLock)
        {
            // Resets the streak when the queue is empty, when this is the first non-empty
            // observation, or when the count dropped. Example: 5 pending, then 3 on the next
            // check, restarts the timer at now even though items remain. An active alert is
            // cleared with a resolved event.
            if (open == 0 || _queueSince is null || open < _lastPending)
            {
                if (_stuckRaised) raise = new Galvotec.Pos.Contracts.Realtime.DeliveryRelayStuckEvent(open, online, _queueSince ?? now, (int)(now - (_queueSince ?? now)).TotalMinutes, true, now);
                _stuckRaised = false;
                _queueSince = open == 0 ? null : now;
            }
            else if (!_stuckRaised && now - _queueSince.Value >= TimeSpan.FromMinutes(Math.Max(0.01, _options.CurrentValue.StuckAlertMinutes)))
            {
                // Raised once per streak when its age reaches StuckAlertMinutes, floored at 0.01
                // minutes. Example: limit 15, streak from 10:00, a count steady or rising until
                // 10:15 raises it with StuckMinutes 15.
                _stuckRaised = true;
                raise = new Galvotec.Pos.Contracts.Realtime.DeliveryRelayStuckEvent(open, online, _queueSince.Value, (int)(now - _queueSince.Value).TotalMinutes, false, now);
            }
            // Saved for the next comparison; a steady or growing count keeps the streak running.
            _lastPending = open;
        }
        // No transition means no log, no audit row and no event, so each alert and each resolution
        // is reported once.
        if (raise is null) return;
        if (raise.Resolved) _logger.LogInformation("Dostavka kanalına çatmayan lokal dəyişiklik növbəsi təmizləndi — işin yoluna ({PendingOutbox}).", open);
        else _logger.LogWarning("Dostavka kanalına çatmayan lokal dəyişiklik {StuckMinutes} dəqiqədir növbədədir; {PendingOutbox} update repair işi olmadan COM ilə göndərilə bilmir (bağlantı: {Connected}). Postmates/Glovo/Wolt kanalları Yemeksepeti-nin Postmates-ə yanlış/evaluasiya olunmayan vəziyyəti göstərə bilər. Növbənin göndərilən update-ləri 7 gün köhnəlirse, lokal kanal əks-əlaqəsi öz-ödəmə deyil; onlar təmizlənir, sifarişləri isə Manual-da qalır.", raise.StuckMinutes, open, online);
        // The audit row uses its own scope. A failure to save is logged and does not stop the
        // realtime event below.
        try
        {
            using var scope = _scopes.CreateScope();
            // Sets the scope's audit context to the delivery integration user and this action
            // before the security event is added and saved.
            IntegrationContext.Stamp(scope.ServiceProvider.GetRequiredService<AuditContext>(),
                IntegrationContext.DeliveryUserId, "Delivery", raise.Resolved ? "DeliveryRelayStuckResolved" : "DeliveryRelayStuck");
            var db = scope.ServiceProvider.GetRequiredService<PosDbContext>();
            db.AddSecurityEvent(raise.Resolved ? "DeliveryRelayStuckResolved" : "DeliveryRelayStuck", "Info", "Dostavka növbəsi gözləyir", new { raise.PendingUpdates, raise.Connected, raise.StuckSince, raise.StuckMinutes });
            await db.SaveChangesAsync();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Dostavka növbə hadisəsi audit yazılmadı."); }
        // Published whether or not the audit row was saved.
        await _events.DeliveryRelayStuck(raise);
    }

    private async Task ReconnectLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                /* Xaricdən qoşulmuş client-ə toxunulmur. Tələblər tamdırsa və client yoxdursa
                   qurulur; tələblər itibsə, işləyən client bir dəfə bağlanır. */
                if (!_external)
                {
                    var options = _options.CurrentValue;
                    // All four conditions are re-read on every pass, so option or license changes
                    // take effect within about 30 seconds.
                    bool wanted = options.Enabled && _license.Current.IsOperational &&
                                  _license.Has(LicenseModule.Delivery) && IsConfigured;
                    // Only starts when no client exists and only stops when one does. A running
                    // client is not rebuilt here when options change; ReconnectNowAsync does that.
                    if (wanted && _client is null)
                    {
                        await StartClientAsync(stoppingToken);
                    }
                    else if (!wanted && _client is not null)
                    {
                        await StopClientAsync();
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Any start or stop error is logged and the loop carries on. Cancellation during
                // shutdown is not caught here.
                _logger.LogWarning(ex, "Delivery relay başlayarkən izah olunan istisna baş verdi (cloudline transport errors frequently surface as HttpRequestException; swallowed so the host stays up, the next start attempt will retry).");
            }
            try
            {
                // Fixed 30-second pause, so a failed or skipped start is retried on the next pass.
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }
        // On shutdown the current client is disposed, including an externally attached one.
        await StopClientAsync();
    }

    private async Task StartClientAsync(CancellationToken ct)
    {
        DeliveryOptions options = _options.CurrentValue;
        string secret = _secrets.Get(SecretsNamespace, options.DeviceSecret);
        // Missing secret or device id returns quietly; the next loop pass tries again.
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(options.DeviceId))
        {
            return;
        }
        // The base URL must pass the TLS factory's allow check; otherwise an error is logged and
        // the start is skipped.
        if (!_tls.IsAllowedUrl(options.CloudBaseUrl))
        {
            _logger.LogError("Cloudline Delivery endpoint-indən sonra əldə edilmədi; əməliyyat əlavə olunduqdan sonra sınanacaqdır. (value: {CloudBaseUrl})", options.CloudBaseUrl);
            return;
        }
        // The handler factory builds a new handler from the named TLS policy on each call, and the
        // transports follow that same policy.
        var relayOptions = new RelayClientOptions
        {
            CloudBaseUrl = new Uri(options.CloudBaseUrl),
            DeviceId = options.DeviceId,
            DeviceSecret = secret,
            HttpMessageHandlerFactory = () => _tls.Create(CloudPolicyName),
            Transports = TransportsFor(_tls.Policy(CloudPolicyName)),
        };
        var tokens = new DeviceRelayTokenProvider(relayOptions);
        // A blank OutboxPath falls back to a "delivery-outbox" folder under the data directory.
        var outboxPath = string.IsNullOrWhiteSpace(options.OutboxPath)
            ? Path.Combine(_dataPath, "delivery-outbox")
            : options.OutboxPath;
        var client = new DeliveryRelayClient(
            relayOptions, tokens, new FileRelayOutboxStore(outboxPath),
            _loggers.CreateLogger<DeliveryRelayClient>());
        // The token provider is handed over as an owned disposable so DisposeClientAsync frees it
        // together with the client.
        await AttachAsync(client, tokens, external: false, ct);
        _logger.LogInformation("Cloudline Delivery relay başladı — cloud: {CloudBaseUrl}",
            options.CloudBaseUrl);
    }

    /// <summary>
    /// When the pin policy is enabled or reports an error, WebSockets is left out in favour of
    /// Server-Sent Events. Long polling is included in both cases.
    /// </summary>
    public static HttpTransportType TransportsFor(CloudPinPolicy policy) =>
        policy.Enabled || policy.Error is not null
            ? HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling
            : HttpTransportType.WebSockets | HttpTransportType.LongPolling;

    /// <summary>Xaricdən qurulmuş client-i qoşur; host onu özü yenidən qurmur.</summary>
    public Task AttachAsync(DeliveryRelayClient client, CancellationToken ct = default) =>
        AttachAsync(client, tokens: null, external: true, ct);

    /// <summary>
    /// Disposes any previous client first, so at most one client is attached and subscribed at a
    /// time.
    /// </summary>
    private async Task AttachAsync(
        DeliveryRelayClient client, IDisposable tokens, bool external, CancellationToken ct)
    {
        // If ct is cancelled while waiting, the method throws before touching any state.
        await _gate.WaitAsync(ct);
        try
        {
            await DisposeClientAsync();

            client.OrderReceived += OnOrderReceivedAsync;
            client.OrderCancelled += OnOrderCancelledAsync;
            client.ChannelStatusChanged += OnChannelStatusChangedAsync;
            client.PermanentlyRejected += OnStatusRejectedAsync;
            client.ConnectionStateChanged += OnConnectionStateChanged;
            client.ItemAvailabilityFailed += OnItemAvailabilityFailedAsync;

            // Fields are assigned before StartAsync; a failed internal start is disposed at once
            // so the loop sees no client and tries again on its next pass.
            _client = client;
            _tokens = tokens;
            _external = external;
            try
            {
                await client.StartAsync(ct);
            }
            catch when (!external)
            {
                // Only an internal client is torn down on a failed start. An external one stays
                // attached, and in both cases the exception reaches the caller.
                await DisposeClientAsync();
                throw;
            }
        }
        finally
        {
            // Released on every path, including a failed start.
            _gate.Release();
        }
    }

    /// <summary>Konfiqurasiya dəyişdi — relay dərhal yenidən qurulur.</summary>
    public async Task ReconnectNowAsync(CancellationToken ct)
    {
        if (_external)
        {
            return;   /* paylaşılan host-da yenidən qurma, sahibin işidir */
        }
        // Stops unconditionally, then starts only if all four conditions still hold. A start
        // failure propagates to the caller instead of being retried here.
        await StopClientAsync();
        if (_options.CurrentValue.Enabled && _license.Current.IsOperational &&
            _license.Has(LicenseModule.Delivery) && IsConfigured)
        {
            await StartClientAsync(ct);
        }
    }

    /// <summary>Cloud inteqrasiya API-si üçün cihaz token-li HttpClient; konfiqurasiya
    /// olunmayıbsa null.</summary>
    public async Task<System.Net.Http.HttpClient> CreateCloudClientAsync(System.Threading.CancellationToken ct)
    {
        // Builds a separate token provider and fetches a single token for a standalone HttpClient,
        // leaving the running relay client untouched.
        var options = _options.CurrentValue;
        string secret = _secrets.Get(SecretsNamespace, options.DeviceSecret);
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(options.DeviceId) ||
            !_tls.IsAllowedUrl(options.CloudBaseUrl))
        {
            return null;   /* Delivery bu əmlakda konfiqurasiya olunmayıb / URL icazəli deyil */
        }
        var relayOptions = new RelayClientOptions
        {
            CloudBaseUrl = new Uri(options.CloudBaseUrl),
            DeviceId = options.DeviceId,
            DeviceSecret = secret,
            HttpMessageHandlerFactory = () => _tls.Create(CloudPolicyName),
        };
        var tokens = new DeviceRelayTokenProvider(relayOptions);
        try
        {
            string token = await tokens.GetTokenAsync(ct);
            // The caller owns the returned client, which carries a fixed bearer token that is not
            // refreshed. A trailing slash on the base URL is trimmed so the integration path is
            // joined with exactly one slash.
            return new System.Net.Http.HttpClient(_tls.Create(CloudPolicyName))
            {
                BaseAddress = new Uri(options.CloudBaseUrl.TrimEnd('/') + "/api/integration/v1/"),
                Timeout = TimeSpan.FromSeconds(20),
                DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            };
        }
        finally
        {
            // Disposed whether or not the token fetch succeeded; a fetch failure still propagates
            // to the caller.
            tokens.Dispose();
        }
    }

    /// <summary>
    /// Takes no cancellation token, so it waits for any attach in progress to finish before
    /// disposing.
    /// </summary>
    public async Task StopClientAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await DisposeClientAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold _gate. Dispose errors are only logged, and the fields are cleared either
    /// way, so a broken client never stays attached.
    /// </summary>
    private async Task DisposeClientAsync()
    {
        if (_client is not null)
        {
            try
            {
                await _client.DisposeAsync();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Delivery relay dispose."); }
        }
        _tokens?.Dispose();
        _client = null;
        _tokens = null;
        _external = false;
    }

    // ---- Oper əməliyyat xidməti -------------------------------------------

    public async Task<RelayStatusResult> SendStatusAsync(
        RelayStatusUpdate update, CancellationToken ct)
    {
        // Copies _client into a local so a concurrent stop cannot null it between the check and
        // the call. A missing client yields a transient result, while the three methods below
        // throw InvalidOperationException instead.
        var relay = _client;
        return relay is not null
            ? await relay.SendStatusAsync(update, ct)
            : RelayStatusResult.Transient(NotConfiguredMessage);
    }

    public Task<RelayOperationResult> SyncMenuAsync(MenuSnapshot menu, CancellationToken ct) =>
        (_client ?? throw new InvalidOperationException(NotConfiguredMessage))
        .SyncMenuAsync(menu, null, ct);

    public Task<RelayOperationResult> SetStoreStatusAsync(
        bool isOpen, int? closeForMinutes, CancellationToken ct) =>
        (_client ?? throw new InvalidOperationException(NotConfiguredMessage))
        .SetStoreStatusAsync(isOpen, closeForMinutes, null, ct);

    public Task<RelayOperationResult> SetItemAvailabilityAsync(
        IReadOnlyList<ItemAvailabilityChange> changes, IReadOnlyList<DeliveryChannelKind> channels,
        CancellationToken ct) =>
        (_client ?? throw new InvalidOperationException(NotConfiguredMessage))
        .SetItemAvailabilityAsync(changes, channels, ct);

    // ---- Cloud hadisələri ---------------------------------------------------

    public override void Dispose()
    {
        // Base disposal first, then the semaphore.
        base.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// Handlers pass CancellationToken.None, so host shutdown does not cancel an import already in
    /// progress.
    /// </summary>
    private Task OnOrderReceivedAsync(RelayOrderEnvelope env) =>
        HandleAsync(s => s.ImportAsync(env.Order, env.OrderId, CancellationToken.None));

    private Task OnOrderCancelledAsync(RelayCancelEnvelope env) =>
        HandleAsync(s => s.ApplyCarrierStatusAsync(
            env.OrderId, DeliveryOrderStatus.Cancelled, env.Reason, CancellationToken.None));

    private Task OnChannelStatusChangedAsync(RelayChannelStatusEnvelope env) =>
        HandleAsync(s => s.ApplyCarrierStatusAsync(
            env.OrderId, env.Status, env.Message, CancellationToken.None));

    /// <summary>
    /// Unlike the other order handlers, this one catches and logs its own failure instead of
    /// letting it reach the client.
    /// </summary>
    private async Task OnStatusRejectedAsync(RelayStatusRejection r)
    {
        try
        {
            await HandleAsync(s => s.ApplyOrderRejectAsync(
                r.Update.OrderId, r.Update.Status, r.Error, r.CurrentStatus,
                r.RejectedAt, CancellationToken.None));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rejection for order {OrderId} of status {Status} ({Error}) gathered error at server side — delivery updated to third partner party.", r.Update.OrderId, r.Update.Status, r.Error);
        }
    }

    /// <summary>
    /// Connected fires on every transition into the connected state, including each reconnect.
    /// </summary>
    private void OnConnectionStateChanged(RelayConnectionState state)
    {
        _logger.LogInformation("Cloudline Delivery relay state: {State}.", state);
        if (state == RelayConnectionState.Connected)
        {
            Connected?.Invoke();
        }
    }

    /// <summary>
    /// With no subscribers it returns a completed task, so the client always has something to
    /// await.
    /// </summary>
    private Task OnItemAvailabilityFailedAsync(RelayItemAvailabilityFailedEnvelope env) =>
        ItemAvailabilityFailed?.Invoke(env) ?? Task.CompletedTask;

    /// <summary>Hər hadisə öz DI scope-unda emal olunur.</summary>
    private async Task HandleAsync(Func<DeliveryOrderService, Task> action)
    {
        // The scope and its DeliveryOrderService are disposed only after the action's task
        // completes.
        using var scope = _scopes.CreateScope();
        await action(scope.ServiceProvider.GetRequiredService<DeliveryOrderService>());
    }
}
