/*
 * Connects the POS client to the SignalR hub at the configured server URL and raises each server
 * push again as a .NET event on the UI thread. StartAsync first tears down any earlier connection.
 * It then builds a HubConnection with a bearer token, certificate checks on both the HTTP and
 * WebSocket paths, SDK auto-reconnect and one handler per hub method, and runs a connect loop.
 * Every state change goes through SetState, which keeps State and the connection monitor in step.
 * Each connection has its own cancellation source, which separates requested stops from unexpected
 * closes. Only unexpected closes restart the retry loop.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.CallerId;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace Galvotec.Pos.Desktop.Services.Realtime;

/// <summary>
/// SignalR ile gerçek zamanlı olaylar.
/// - URL settings'ten dinamik (cloud / LAN / custom)
/// - JWT bearer auth (türetilmiş token)
/// - Sertifika pinning handler (LAN self-signed kabul)
/// - Auto-reconnect (SDK + manual fallback)
/// - HubConnection state → ConnectionMonitor'a push
/// - Event yayınını UI thread'e marshal eder
/// </summary>
public sealed class SignalRRealtimeService : IRealtimeService, ICallerIdFeed, IAsyncDisposable
{
    /// <summary>
    /// Settings are read again at connect time and on each TLS handshake through Current, not
    /// copied once here.
    /// </summary>
    private readonly ISettingsStore _settings;
    private readonly ISessionContext _session;
    private readonly IConnectionMonitor _monitor;
    private readonly IUiDispatcher _ui;
    private readonly ILogger<SignalRRealtimeService> _log;

    /// <summary>
    /// The live connection and its stop token source are replaced together in StartAsync and
    /// cleared together in StopAsync.
    /// </summary>
    private HubConnection? _connection;
    private CancellationTokenSource? _stopCts;

    /// <summary>
    /// Starts as Stopped, and only SetState changes it afterwards.
    /// </summary>
    private RealtimeState _state = RealtimeState.Stopped;
    public RealtimeState State => _state;

    public event EventHandler<OrderChangedEvent>? OrderChanged;
    public event EventHandler<TableStatusChangedEvent>? TableStatusChanged;
    public event EventHandler<KitchenTicketEvent>? KitchenTicket;
    public event EventHandler<MenuChangedEvent>? MenuChanged;
    /// <inheritdoc />
    public event EventHandler<FiscalRecoveryEvent>? FiscalRecoveryRequired;
    /// <inheritdoc />
    public event EventHandler<PrinterAlertEvent>? PrinterAlert;
    /// <inheritdoc />
    public event EventHandler<DeliveryOrderEvent>? DeliveryOrderReceived;
    /// <inheritdoc />
    public event EventHandler<DeliveryOrderEvent>? DeliveryOrderChanged;
    /// <inheritdoc />
    public event EventHandler<LoyaltyTransactionEvent>? LoyaltyTransactionChanged;
    /// <inheritdoc />
    public event EventHandler<LicenseStatusChangedEvent>? LicenseStatusChanged;
    /// <inheritdoc />
    public event EventHandler<DeviceDeactivatedEvent>? DeviceDeactivated;
    /// <inheritdoc />
    public event EventHandler<StockAlertRaisedEvent>? StockAlertRaised;
    /// <inheritdoc />
    public event EventHandler<DeliveryStatusRejectedEvent>? DeliveryStatusRejected;
    /// <inheritdoc />
    public event EventHandler<DeliveryRelayStuckEvent>? DeliveryRelayStuck;
    /// <inheritdoc />
    public event EventHandler<BackupHealthEvent>? BackupHealthChanged;
    /// <inheritdoc />
    public event EventHandler<BranchMenuPackageAvailableEvent>? BranchMenuPackageAvailable;
    /// <inheritdoc />
    public event EventHandler<CloudCertificateRejectedEvent>? CloudCertificateRejected;
    /// <inheritdoc />
    public event EventHandler<FiscalProgressEvent>? FiscalProgress;
    /// <inheritdoc />
    public event EventHandler<StockExpiryAlertEvent>? StockExpiryAlert;
    /// <inheritdoc />
    public event EventHandler<ReservationChangedEvent>? ReservationChanged;
    /// <inheritdoc />
    public event EventHandler<ReservationAlertEvent>? ReservationAlert;
    /// <inheritdoc />
    public event EventHandler<TableRequestEvent>? TableRequestReceived;
    /// <inheritdoc />
    public event EventHandler<TableRequestEvent>? TableRequestChanged;
    /// <inheritdoc />
    public event EventHandler<ProductAvailabilityChangedEvent>? ProductAvailabilityChanged;
    /// <summary>
    /// These two events are bound to the hub method names "incoming-call" and "call-changed" rather
    /// than to PosHubEvents constants.
    /// </summary>
    public event EventHandler<IncomingCallDto>? IncomingCall;
    public event EventHandler<IncomingCallChangedEvent>? IncomingCallChanged;
    /// <inheritdoc />
    public event EventHandler? Resynced;

    /// <summary>
    /// Only stores dependencies; no network activity happens until StartAsync.
    /// </summary>
    public SignalRRealtimeService(
        ISettingsStore settings,
        ISessionContext session,
        IConnectionMonitor monitor,
        IUiDispatcher ui,
        ILogger<SignalRRealtimeService> log)
    {
        _settings = settings;
        _session = session;
        _monitor = monitor;
        _ui = ui;
        _log = log;
    }

    /// <summary>
    /// The returned task completes only once the hub is connected or a stop has cancelled the
    /// connect loop, so awaiting it can take many retry rounds.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Disposes any previous connection and cancels its loop, so a restart does not leave an
        // older connection running alongside the new one.
        await StopAsync().ConfigureAwait(false);

        var baseUrl = _settings.Current.ServerUrl?.TrimEnd('/');
        if (baseUrl == null)
            throw new InvalidOperationException("Realtime URL ayarlanmamış.");

        var hubUrl = $"{baseUrl}/hubs/pos";

        var connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, o =>
            {
                // The token is read each time the SDK asks for it, so reconnects pick up whatever
                // token the session holds at that moment.
                o.AccessTokenProvider = () => Task.FromResult(_session.AccessToken);
                o.HttpMessageHandlerFactory = _ => PosHttpHandlerFactory.Create(_settings);

                // WebSocket transport katmanına da certificate pin validation
                // delege et. HttpMessageHandler bypassda kalırsa (LAN self-signed)
                // SignalR ws:// upgrade düşer; bu callback pin'i ayrı yakalar.
                o.WebSocketConfiguration = ws =>
                {
                    // Reads the pinned SHA-256 from the current settings at every handshake, so a
                    // changed pin applies to the next WebSocket connection without rebuilding this
                    // one.
                    ws.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                        PosHttpHandlerFactory.Accepts(_settings.Current.CertificateSha256, cert, errors);
                };
            })
            .WithAutomaticReconnect(new Sync.HubRetryPolicy())
            .AddJsonProtocol(options => PosJson.Configure(options.PayloadSerializerOptions))
            .Build();

        // With a 10 s keep-alive, the 30 s server timeout allows roughly three missed pings before
        // the connection is treated as lost.
        connection.ServerTimeout = TimeSpan.FromSeconds(30);
        connection.KeepAliveInterval = TimeSpan.FromSeconds(10);

        // Event handlers — marshal to UI thread
        connection.On<OrderChangedEvent>("OrderChanged", e =>
            _ui.Post(() => OrderChanged?.Invoke(this, e)));

        connection.On<TableStatusChangedEvent>("TableStatusChanged", e =>
            _ui.Post(() => TableStatusChanged?.Invoke(this, e)));

        connection.On<KitchenTicketEvent>("KitchenTicket", e =>
            _ui.Post(() => KitchenTicket?.Invoke(this, e)));

        connection.On<MenuChangedEvent>("MenuChanged", e =>
            _ui.Post(() => MenuChanged?.Invoke(this, e)));

        // From here on, most method names come from PosHubEvents, while a few are string literals
        // that must match the server's names exactly.
        connection.On<FiscalRecoveryEvent>(PosHubEvents.FiscalRecoveryRequired, e =>
            _ui.Post(() => FiscalRecoveryRequired?.Invoke(this, e)));

        connection.On<PrinterAlertEvent>(PosHubEvents.PrinterAlert, e =>
            _ui.Post(() => PrinterAlert?.Invoke(this, e)));

        connection.On<DeliveryOrderEvent>("DeliveryOrderReceived", e =>
            _ui.Post(() => DeliveryOrderReceived?.Invoke(this, e)));

        connection.On<DeliveryOrderEvent>(PosHubEvents.DeliveryOrderChanged, e =>
            _ui.Post(() => DeliveryOrderChanged?.Invoke(this, e)));

        connection.On<IncomingCallDto>("incoming-call", e =>
            _ui.Post(() => IncomingCall?.Invoke(this, e)));

        connection.On<IncomingCallChangedEvent>("call-changed", e =>
            _ui.Post(() => IncomingCallChanged?.Invoke(this, e)));

        connection.On<LoyaltyTransactionEvent>(PosHubEvents.LoyaltyTransactionChanged, e =>
            _ui.Post(() => LoyaltyTransactionChanged?.Invoke(this, e)));

        connection.On<LicenseStatusChangedEvent>(PosHubEvents.LicenseStatusChanged, e =>
            _ui.Post(() => LicenseStatusChanged?.Invoke(this, e)));

        connection.On<DeviceDeactivatedEvent>(PosHubEvents.DeviceDeactivated, e =>
            _ui.Post(() => DeviceDeactivated?.Invoke(this, e)));

        connection.On<StockAlertRaisedEvent>(PosHubEvents.StockAlertRaised, e =>
            _ui.Post(() => StockAlertRaised?.Invoke(this, e)));

        connection.On<DeliveryStatusRejectedEvent>(PosHubEvents.DeliveryStatusRejected, e =>
            _ui.Post(() => DeliveryStatusRejected?.Invoke(this, e)));

        connection.On<DeliveryRelayStuckEvent>(PosHubEvents.DeliveryRelayStuck, e =>
            _ui.Post(() => DeliveryRelayStuck?.Invoke(this, e)));

        connection.On<BackupHealthEvent>(PosHubEvents.BackupHealthChanged, e =>
            _ui.Post(() => BackupHealthChanged?.Invoke(this, e)));

        connection.On<BranchMenuPackageAvailableEvent>(PosHubEvents.BranchMenuPackageAvailable, e =>
            _ui.Post(() => BranchMenuPackageAvailable?.Invoke(this, e)));

        connection.On<CloudCertificateRejectedEvent>(PosHubEvents.CloudCertificateRejected, e =>
            _ui.Post(() => CloudCertificateRejected?.Invoke(this, e)));

        connection.On<FiscalProgressEvent>(PosHubEvents.FiscalProgress, e =>
            _ui.Post(() => FiscalProgress?.Invoke(this, e)));

        connection.On<StockExpiryAlertEvent>(PosHubEvents.StockExpiryAlert, e =>
            _ui.Post(() => StockExpiryAlert?.Invoke(this, e)));

        connection.On<ReservationChangedEvent>(PosHubEvents.ReservationChanged, e =>
            _ui.Post(() => ReservationChanged?.Invoke(this, e)));

        connection.On<ReservationAlertEvent>(PosHubEvents.ReservationAlert, e =>
            _ui.Post(() => ReservationAlert?.Invoke(this, e)));

        connection.On<TableRequestEvent>(PosHubEvents.TableRequestReceived, e =>
            _ui.Post(() => TableRequestReceived?.Invoke(this, e)));

        connection.On<TableRequestEvent>(PosHubEvents.TableRequestChanged, e =>
            _ui.Post(() => TableRequestChanged?.Invoke(this, e)));

        connection.On<ProductAvailabilityChangedEvent>(PosHubEvents.ProductAvailabilityChanged, e =>
            _ui.Post(() => ProductAvailabilityChanged?.Invoke(this, e)));

        // Connection lifecycle
        connection.Reconnecting += _ =>
        {
            // No events are raised while reconnecting; only the state and the monitor change.
            SetState(RealtimeState.Reconnecting);
            return Task.CompletedTask;
        };

        connection.Reconnected += _ =>
        {
            SetState(RealtimeState.Connected);
            // Resynced tells subscribers the link returned after a gap in which pushes may have
            // been missed.
            _ui.Post(() => Resynced?.Invoke(this, EventArgs.Empty));
            return Task.CompletedTask;
        };

        // Created before the Closed handler so the lambda captures this connection's own source,
        // not whatever _stopCts holds later.
        var stopCts = new CancellationTokenSource();
        connection.Closed += ex =>
        {
            if (ex != null)
                _log.LogWarning("SignalR closed: {Reason}", ex.Message);

            // Each connection keeps its own token source, so a later StartAsync cannot hand its
            // token to this connection. An uncancelled token means no stop was requested, so a
            // close here is unexpected and the retry loop takes over.
            var cts = stopCts;
            if (cts.IsCancellationRequested)
                return Task.CompletedTask;

            SetState(RealtimeState.Disconnected);
            // Fire-and-forget: Closed fires after the SDK gives up reconnecting, and the manual
            // loop then retries until it connects or this connection's token is cancelled.
            _ = ConnectWithRetryAsync(connection, cts.Token);

            return Task.CompletedTask;
        };

        // Stored before connecting so a StopAsync call during the initial loop can cancel it and
        // dispose this connection.
        _connection = connection;
        _stopCts = stopCts;
        await ConnectWithRetryAsync(connection, stopCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Aggressive connect loop — handles startup race conditions.
    /// WithAutomaticReconnect sadece Connected/Reconnect state'leri için çalışır,
    /// initial Connected fail olursa Disconnected state'inde kalır. Bu loop o boşluğu doldurur.
    /// </summary>
    private async Task ConnectWithRetryAsync(HubConnection connection, CancellationToken ct)
    {
        var attempt = 0;
        var delay = TimeSpan.FromSeconds(2);

        // The loop also ends when the connection is no longer Disconnected, for example when
        // another start succeeded or is in progress.
        while (!ct.IsCancellationRequested && connection.State == HubConnectionState.Disconnected)
        {
            attempt++;
            try
            {
                SetState(RealtimeState.Connecting);
                // Passing the stop token aborts an in-flight handshake when StopAsync runs.
                await connection.StartAsync(ct).ConfigureAwait(false);
                SetState(RealtimeState.Connected);
                _log.LogInformation("SignalR connected on attempt {N}", attempt);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning("SignalR connect attempt {N} failed: {Msg}. Retry in {Delay}s",
                    attempt, ex.Message, delay.TotalSeconds);
                // Reports Disconnected for the duration of the wait, so the monitor alternates
                // Connecting and Disconnected across attempts.
                SetState(RealtimeState.Disconnected);

                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                // Exponential backoff, cap 15s
                delay = TimeSpan.FromSeconds(Math.Min(15, delay.TotalSeconds * 2));
            }
        }
    }

    /// <summary>
    /// Runs on whatever thread calls it, including SDK lifecycle callbacks; it does not post to the
    /// UI dispatcher.
    /// </summary>
    private void SetState(RealtimeState s)
    {
        _state = s;
        _monitor.SetRealtimeState(s);
    }

    public async Task StopAsync()
    {
        // Cancelling before disposal means the Closed event raised by disposal sees a cancelled
        // token and does not start the retry loop.
        _stopCts?.Cancel();
        _stopCts = null;

        var conn = _connection;
        if (conn != null)
        {
            // Cleared before disposal so the field no longer points at a connection being torn
            // down.
            _connection = null;
            try { await conn.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "SignalR dispose hata"); }
        }

        // Also reached when nothing was running, so calling StopAsync on an idle service just
        // reports Stopped.
        SetState(RealtimeState.Stopped);
    }

    public async ValueTask DisposeAsync()
    {
        // Uses the same teardown as StopAsync.
        await StopAsync().ConfigureAwait(false);
    }
}
