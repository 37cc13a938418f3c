/*
 * Keeps an outbound SignalR connection from the store to the cloud relay hub, raises awaitable
 * events for pushed orders, cancellations and status changes, and holds outgoing status updates in
 * an ordered, persisted outbox. StartAsync must run first: it merges the stored outbox with
 * updates queued before start, builds the hub, then starts two background tasks that share one
 * lifetime token. One is a connect loop that retries with backoff; the other is a flush pump that
 * drains the outbox whenever a signal arrives. Every change to the outbox happens under
 * _outboxLock, and the head entry must be settled before the next is sent, so updates reach the
 * cloud in order. StopAsync cancels the lifetime, stops the hub and awaits both tasks.
 */
using System.Net;
using System.Threading.Channels;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary>
/// POS tarafındaki SignalR istemcisi: <c>/hubs/relay</c>'e aygıt JWT'si ile bağlanır.
/// Mağaza mutlaka OUTBOUND'dur (bulut POS'a ulaşamaz); bu sınıf otomatik yeniden
/// bağlanma, olay abonelikleri ve <see cref="RelayStatusUpdate"/> outbox'ı sağlar.
/// </summary>
/// <remarks>
/// Gelen siparişler son <see cref="RecentOrderCapacity"/> sipariş kimliğine göre
/// tekilleştirilir; POS'a yazılan her sipariş buluta <c>AckOrder</c> ile onaylanır.
/// Bağlantı yokken veya bulut geçici olarak reddettiğinde durum güncellemeleri
/// outbox'ta sırayla tutulur ve bağlantı kurulunca aynı <c>UpdateId</c> ile
/// yeniden gönderilir.
/// </remarks>
public sealed class DeliveryRelayClient : IAsyncDisposable
{
    /// <summary>
    /// Size of the dedupe window: when a 5001st distinct order id arrives, the oldest id is
    /// evicted, so a later redelivery of that evicted order would reach OrderReceived again.
    /// </summary>
    private const int RecentOrderCapacity = 5000;

    private readonly RelayClientOptions _options;
    private readonly IRelayTokenProvider _tokens;
    private readonly IRelayOutboxStore _outboxStore;
    private readonly ILogger _logger;
    private readonly ExponentialBackoffRetryPolicy _backoff;

    private HubConnection? _hub;
    private CancellationTokenSource? _lifetime;
    private Task? _connectLoop;
    private Task? _flushPump;
    /// <summary>
    /// Kept as an int so Interlocked.Exchange can make StartAsync a one-shot call without a lock.
    /// </summary>
    private int _started;
    private RelayConnectionState _state;
    /// <summary>
    /// Counts consecutive transient rejections of the current outbox head; it is reset when the
    /// head leaves the outbox and is only used in log messages.
    /// </summary>
    private int _headTransientRejections;
    /// <summary>
    /// False until StartAsync has merged the stored entries; EnqueueCoreAsync uses it to decide
    /// between saving the whole in-memory list and merging with what is already stored.
    /// </summary>
    private bool _outboxLoaded;

    private readonly SemaphoreSlim _outboxLock = new(1, 1);
    /// <summary>
    /// Capacity one with DropWrite collapses many flush requests into one pending signal; dropping
    /// a write loses nothing because one drain empties the whole outbox.
    /// </summary>
    private readonly Channel<bool> _flushSignal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        });
    /// <summary>
    /// The linked list keeps arrival order for eviction and the hash set gives fast membership
    /// checks; both are changed together under _recentGate.
    /// </summary>
    private readonly LinkedList<Guid> _recentOrderIds = new();
    private readonly HashSet<Guid> _recentOrderSet = new();
    private readonly object _recentGate = new();
    /// <summary>
    /// Ordered queue whose element at index 0 is always the next one sent; SendStatusAsync bypasses
    /// it only when it is empty.
    /// </summary>
    private readonly List<RelayStatusUpdate> _outbox = new();

    public DeliveryRelayClient(
        RelayClientOptions options,
        IRelayTokenProvider tokenProvider,
        IRelayOutboxStore? outboxStore = null,
        ILogger<DeliveryRelayClient>? logger = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _tokens = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _outboxStore = outboxStore ?? new InMemoryRelayOutboxStore();
        _logger = logger ?? NullLogger<DeliveryRelayClient>.Instance;
        // The same policy drives SignalR's automatic reconnect, the connect loop's delays and the
        // flush pump's retry delays.
        _backoff = new ExponentialBackoffRetryPolicy(
            options.InitialReconnectDelay, options.MaxReconnectDelay);
    }

    /// <summary>
    /// Handlers return Task so RaiseAsync can await each subscriber in turn rather than firing and
    /// forgetting.
    /// </summary>
    public event Func<RelayOrderEnvelope, Task>? OrderReceived;
    public event Func<RelayCancelEnvelope, Task>? OrderCancelled;
    public event Func<RelayChannelStatusEnvelope, Task>? ChannelStatusChanged;
    public event Func<RelayStoreAvailabilityEnvelope, Task>? StoreAvailabilityChanged;
    public event Func<RelayItemAvailabilityFailedEnvelope, Task>? ItemAvailabilityFailed;
    public event Func<RelayStatusRejection, Task>? PermanentlyRejected;
    public event Action<RelayConnectionState>? ConnectionStateChanged;

    public RelayConnectionState State => _state;

    public int PendingOutboxCount => _outbox.Count;

    /// <summary>
    /// Raises ConnectionStateChanged only on a real change; a throwing subscriber is logged so it
    /// cannot break the connect loop or the hub callbacks that call this.
    /// </summary>
    private void SetState(RelayConnectionState state)
    {
        if (_state == state)
            return;
        _state = state;
        try
        {
            ConnectionStateChanged?.Invoke(state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ConnectionStateChanged işleyicisi hata verdi");
        }
    }

    /// <summary>
    /// Throws on a second call; if loading the store fails, _started is reset, so StartAsync can be
    /// called again.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("İstemci zaten başlatıldı.");

        await _outboxLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var persisted = await _outboxStore.LoadAsync(ct).ConfigureAwait(false);
            // Example: stored [A, B] and in-memory [B, C] merge to [A, B, C]; the count differs
            // from the stored 2, so the merged list is written back.
            var merged = persisted.ToList();
            var known = merged.Select(u => u.UpdateId).ToHashSet();
            // Başlatmadan önce kuyruğa alınan güncellemeler kalıcı olanların arkasına eklenir.
            foreach (var pending in _outbox)
            {
                if (known.Add(pending.UpdateId))
                    merged.Add(pending);
            }
            var changed = merged.Count != persisted.Count;
            _outbox.Clear();
            _outbox.AddRange(merged);
            _outboxLoaded = true;
            if (changed)
                await SaveOutboxAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            Interlocked.Exchange(ref _started, 0);
            throw;
        }
        finally
        {
            _outboxLock.Release();
        }

        // Created only after the outbox is loaded; StopAsync cancels this token to end both
        // background tasks and to stop the Closed handler from reconnecting.
        _lifetime = new CancellationTokenSource();
        _hub = BuildConnection();
        _flushPump = FlushPumpAsync(_lifetime.Token);
        _connectLoop = ConnectLoopAsync(_lifetime.Token);
    }

    /// <summary>
    /// Only polls the state every 50 ms and never starts a connection itself; the check after the
    /// loop also covers a zero or negative timeout.
    /// </summary>
    public async Task<bool> WaitForConnectedAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (_state == RelayConnectionState.Connected)
                return true;
            await Task.Delay(50).ConfigureAwait(false);
        }
        return _state == RelayConnectionState.Connected;
    }

    private HubConnection BuildConnection()
    {
        var url = new Uri(_options.CloudBaseUrl, "/hubs/relay");
        var hub = new HubConnectionBuilder()
            .WithUrl(url, o =>
            {
                o.Transports = _options.Transports;
                // Called on each connect and reconnect, so a token invalidated after a 401 is
                // replaced on the next attempt; the lifetime token lets StopAsync cancel a pending
                // fetch.
                o.AccessTokenProvider = async () =>
                    await _tokens.GetTokenAsync(_lifetime?.Token ?? default).ConfigureAwait(false);
                var handlerFactory = _options.HttpMessageHandlerFactory;
                if (handlerFactory != null)
                    o.HttpMessageHandlerFactory = _ => handlerFactory();
            })
            .AddJsonProtocol(j =>
            {
                // Copies the naming policy and converters so hub payloads are read and written the
                // same way as the rest of DeliveryJson.
                j.PayloadSerializerOptions.PropertyNamingPolicy = DeliveryJson.Options.PropertyNamingPolicy;
                foreach (var converter in DeliveryJson.Options.Converters)
                    j.PayloadSerializerOptions.Converters.Add(converter);
            })
            .WithAutomaticReconnect(_backoff)
            .Build();

        // The connection counts as lost after 60 s without server traffic, while the client pings
        // every 15 s, so several missed pings fit in one timeout.
        hub.ServerTimeout = TimeSpan.FromSeconds(60);
        hub.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // Orders go through HandleOrderAsync for dedupe and ACK; the other events are fanned out
        // with handler errors only logged.
        hub.On<RelayOrderEnvelope>("OrderReceived", HandleOrderAsync);
        hub.On<RelayCancelEnvelope>("OrderCancelled", e => RaiseAsync(OrderCancelled, e));
        hub.On<RelayChannelStatusEnvelope>("ChannelStatusChanged", e => RaiseAsync(ChannelStatusChanged, e));
        hub.On<RelayStoreAvailabilityEnvelope>("StoreAvailabilityChanged", e => RaiseAsync(StoreAvailabilityChanged, e));
        hub.On<RelayItemAvailabilityFailedEnvelope>("ItemAvailabilityFailed", e => RaiseAsync(ItemAvailabilityFailed, e));

        hub.Reconnecting += _ =>
        {
            SetState(RelayConnectionState.Reconnecting);
            return Task.CompletedTask;
        };
        // After an automatic reconnect, a flush is requested so updates queued while offline go
        // out.
        hub.Reconnected += _ =>
        {
            SetState(RelayConnectionState.Connected);
            RequestFlush();
            return Task.CompletedTask;
        };
        // Runs when automatic reconnect gives up or the connection closes; unless StopAsync has
        // cancelled the lifetime, a fresh connect loop takes over.
        hub.Closed += ex =>
        {
            SetState(RelayConnectionState.Disconnected);
            var lifetime = _lifetime;
            if (lifetime != null && !lifetime.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Relay bağlantısı kapandı; yeniden bağlanılıyor.");
                _connectLoop = ConnectLoopAsync(lifetime.Token);
            }
            return Task.CompletedTask;
        };
        return hub;
    }

    /// <summary>
    /// The attempt counter only grows, so each failure waits longer, up to the policy's maximum;
    /// attempt 0 reports Connecting and later tries report Reconnecting.
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        long attempt = 0;
        while (!ct.IsCancellationRequested && _hub is not null)
        {
            if (_hub.State == HubConnectionState.Connected)
                return;

            SetState(attempt == 0 ? RelayConnectionState.Connecting : RelayConnectionState.Reconnecting);
            try
            {
                // StartAsync is only called from Disconnected; if the hub is mid-connect, the
                // check below throws and the generic catch waits one backoff step.
                if (_hub.State == HubConnectionState.Disconnected)
                    await _hub.StartAsync(ct).ConfigureAwait(false);
                if (_hub.State != HubConnectionState.Connected)
                    throw new InvalidOperationException($"Hub bağlantısı hazır değil ({_hub.State}).");
                SetState(RelayConnectionState.Connected);
                RequestFlush();
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (RelayAuthenticationException ex)
            {
                _logger.LogError(ex, "Relay cihaz kimliği reddedildi; yönetici müdahalesi gerekir. Uzun aralıkla denenecek.");
                // Jumps the counter to at least 10 so repeated identity rejections retry at the
                // long end of the backoff.
                attempt = Math.Max(attempt, 10);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Drops the cached token so the next attempt asks the provider for a fresh one.
                _tokens.Invalidate();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Relay bağlantısı kurulamadı (deneme {Attempt}).", attempt + 1);
            }

            SetState(RelayConnectionState.Reconnecting);
            try
            {
                // Post-increment: the first failure waits Delay(0), the second Delay(1), and so
                // on.
                await Task.Delay(_backoff.Delay(attempt++), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Deduplicates by OrderId, raises OrderReceived only for new ids, and sends AckOrder only when
    /// the handlers succeeded or the order was already seen.
    /// </summary>
    private async Task HandleOrderAsync(RelayOrderEnvelope env)
    {
        bool isNew;
        lock (_recentGate)
        {
            // Add returns false for an id already in the window; such duplicates skip the handlers
            // but are still acknowledged.
            isNew = _recentOrderSet.Add(env.OrderId);
            if (isNew)
            {
                _recentOrderIds.AddLast(env.OrderId);
                // Evicts from the front, oldest first, keeping both collections at most
                // RecentOrderCapacity entries.
                while (_recentOrderIds.Count > RecentOrderCapacity)
                {
                    _recentOrderSet.Remove(_recentOrderIds.First!.Value);
                    _recentOrderIds.RemoveFirst();
                }
            }
        }

        if (isNew)
        {
            try
            {
                await RaiseAsync(OrderReceived, env, rethrow: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Forgets the id so a later delivery of the same order is handed to the handlers
                // again; returning here means no ACK is sent.
                lock (_recentGate)
                {
                    _recentOrderSet.Remove(env.OrderId);
                    _recentOrderIds.Remove(env.OrderId);
                }
                _logger.LogError(ex, "Sipariş {OrderId} POS'a yazılamadı; ACK gönderilmedi.", env.OrderId);
                return;
            }
        }

        try
        {
            var hub = _hub;
            // The ACK is skipped silently when the hub is not connected.
            if (hub is { State: HubConnectionState.Connected })
                await hub.InvokeAsync("AckOrder", env.OrderId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACK gönderilemedi ({OrderId}); bulut yeniden iletecek, POS tekilleştirecek.", env.OrderId);
        }
    }

    /// <summary>
    /// Awaits handlers one by one in subscription order; with rethrow, the first failure stops the
    /// remaining handlers and propagates to the caller.
    /// </summary>
    private async Task RaiseAsync<T>(Func<T, Task>? handlers, T arg, bool rethrow = false)
    {
        if (handlers is null)
            return;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            try
            {
                await handler(arg).ConfigureAwait(false);
            }
            catch (Exception ex) when (!rethrow)
            {
                _logger.LogError(ex, "Relay olay işleyicisi hata verdi ({Type}).", typeof(T).Name);
            }
        }
    }

    /// <summary>
    /// Sends directly only when connected and the outbox is empty, so a new update never overtakes
    /// queued ones; otherwise, or on a transient result or exception, it queues and returns Queued.
    /// </summary>
    public async Task<RelayStatusResult> SendStatusAsync(RelayStatusUpdate update, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Stamped once here, so retries from the outbox keep the original request time.
        if (update.RequestedAt == default)
            update.RequestedAt = DateTimeOffset.UtcNow;

        await _outboxLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var hub = _hub;
            if (hub is { State: HubConnectionState.Connected } && _outbox.Count == 0)
            {
                try
                {
                    var result = await InvokeStatusAsync(hub, update, ct).ConfigureAwait(false);
                    if (!result.ShouldRetry())
                        return result;
                    _logger.LogWarning(
                        "Durum bulutta geçici olarak reddedildi, outbox'a alındı ({OrderId} → {Status}): {Error}",
                        update.OrderId, update.Status, result.Error);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Durum gönderilemedi, outbox'a alındı ({OrderId}).", update.OrderId);
                }
            }
            // Uses CancellationToken.None so the caller's cancellation cannot abandon an enqueue
            // halfway; a full outbox throws from here to the caller.
            await EnqueueCoreAsync(update, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _outboxLock.Release();
        }

        RequestFlush();
        return new RelayStatusResult { Accepted = false, Queued = true };
    }

    /// <summary>
    /// A duplicate UpdateId is ignored, so re-sending the same update neither grows the outbox nor
    /// throws.
    /// </summary>
    private async Task EnqueueCoreAsync(RelayStatusUpdate update, CancellationToken ct)
    {
        if (_outbox.Any(u => u.UpdateId == update.UpdateId))
            return;
        if (_outbox.Count >= _options.OutboxCapacity)
            throw new InvalidOperationException("Relay outbox dolu; bulut bağlantısını kontrol edin.");
        _outbox.Add(update);
        if (_outboxLoaded)
        {
            await SaveOutboxAsync(ct).ConfigureAwait(false);
            return;
        }
        // Before StartAsync has loaded the store, the stored updates are kept ahead of the ones
        // queued in memory; StartAsync merges them back the same way.
        var persisted = await _outboxStore.LoadAsync(ct).ConfigureAwait(false);
        await _outboxStore.SaveAsync(
            persisted.Concat(_outbox.Where(u => persisted.All(p => p.UpdateId != u.UpdateId))).ToArray(), ct).ConfigureAwait(false);
    }

    private Task SaveOutboxAsync(CancellationToken ct) => _outboxStore.SaveAsync(_outbox.ToArray(), ct);

    /// <summary>
    /// TryWrite returns false when a signal is already pending; that is fine because the pending
    /// signal triggers a full drain.
    /// </summary>
    private void RequestFlush() => _flushSignal.Writer.TryWrite(true);

    private async Task<RelayStatusResult> InvokeStatusAsync(HubConnection hub, RelayStatusUpdate update, CancellationToken ct)
    {
        update.AcceptsRetryable = true;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is linked to the caller's token; when it fires, the invoke throws
        // OperationCanceledException, which callers handle as a failed send.
        cts.CancelAfter(_options.InvokeTimeout);
        // A null result from the hub is mapped to a transient result, so the update stays queued
        // instead of being dropped.
        return await hub.InvokeAsync<RelayStatusResult?>("UpdateStatus", update, cts.Token).ConfigureAwait(false)
            ?? RelayStatusResult.Transient("Geçici sunucu hatası; tekrar deneyin.");
    }

    /// <summary>
    /// Drains on demand under the same lock as the pump; rejection events are raised only after the
    /// lock is released, so a handler may call SendStatusAsync without waiting on itself.
    /// </summary>
    public async Task FlushOutboxAsync(CancellationToken ct = default)
    {
        if (_hub is null)
            return;
        var rejected = new List<RelayStatusRejection>();
        await _outboxLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await DrainCoreAsync(rejected, ct).ConfigureAwait(false);
        }
        finally
        {
            _outboxLock.Release();
            await RaiseRejectionsAsync(rejected).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Strict head-of-line: an exception or a transient rejection stops the drain with the head
    /// still queued; acceptance or permanent rejection removes it. Returns true only when the
    /// outbox ends empty.
    /// </summary>
    private async Task<bool> DrainCoreAsync(List<RelayStatusRejection> rejected, CancellationToken ct)
    {
        var hub = _hub;
        if (hub is null)
            return _outbox.Count == 0;

        while (_outbox.Count > 0 && hub.State == HubConnectionState.Connected)
        {
            var next = _outbox[0];
            RelayStatusResult result;
            try
            {
                result = await InvokeStatusAsync(hub, next, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Outbox boşaltma durdu; yeniden denenecek.");
                return false;
            }

            if (result.ShouldRetry())
            {
                _headTransientRejections++;
                _logger.LogWarning(
                    "Outbox güncellemesi bulutta geçici olarak reddedildi ({OrderId} → {Status}, {Count}. kez): {Error}; aynı UpdateId ile yeniden denenecek.",
                    next.OrderId, next.Status, _headTransientRejections, result.Error);
                return false;
            }

            if (result.IsPermanentRejection())
            {
                _logger.LogWarning(
                    "Outbox güncellemesi bulutta kalıcı olarak reddedildi ({OrderId} → {Status}): {Error}",
                    next.OrderId, next.Status, result.Error);
                rejected.Add(new RelayStatusRejection
                {
                    Update = next,
                    Error = result.Error,
                    CurrentStatus = result.CurrentStatus,
                    RejectedAt = DateTimeOffset.UtcNow,
                });
            }

            // Reached for both accepted and permanently rejected updates; the store is rewritten
            // after each removal, so a crash mid-drain does not resend entries already settled.
            _headTransientRejections = 0;
            _outbox.RemoveAt(0);
            await SaveOutboxAsync(ct).ConfigureAwait(false);
        }
        return _outbox.Count == 0;
    }

    private async Task RaiseRejectionsAsync(List<RelayStatusRejection> rejected)
    {
        foreach (var rejection in rejected)
            await RaiseAsync(PermanentlyRejected, rejection).ConfigureAwait(false);
        rejected.Clear();
    }

    /// <summary>
    /// Sleeps until a flush signal arrives, then drains with growing backoff while connected and
    /// not empty. When disconnected it stops and waits for the next signal, which the connect loop
    /// or Reconnected handler raises.
    /// </summary>
    private async Task FlushPumpAsync(CancellationToken ct)
    {
        long failures = 0;
        var rejected = new List<RelayStatusRejection>();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _flushSignal.Reader.ReadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            while (!ct.IsCancellationRequested)
            {
                bool drained;
                try
                {
                    await _outboxLock.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        drained = await DrainCoreAsync(rejected, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        _outboxLock.Release();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Outbox boşaltma hatası; yeniden denenecek.");
                    drained = false;
                }
                finally
                {
                    // Runs even when draining failed, so rejections collected before the failure
                    // are still reported, always outside the lock.
                    await RaiseRejectionsAsync(rejected).ConfigureAwait(false);
                }

                var hub = _hub;
                // Leaving on disconnect also resets the backoff; the next signal after
                // reconnecting starts again from Delay(0).
                if (drained || hub is not { State: HubConnectionState.Connected })
                {
                    failures = 0;
                    break;
                }

                try
                {
                    await Task.Delay(_backoff.Delay(failures++), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Menu, availability and store-status calls are not queued; they fail fast here when there is
    /// no live connection.
    /// </summary>
    private HubConnection RequireConnected()
    {
        var hub = _hub;
        if (hub is null || hub.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Bulut bağlantısı yok; işlem bağlanınca tekrar denenmeli.");
        return hub;
    }

    public Task<RelayOperationResult> SyncMenuAsync(
        MenuSnapshot menu,
        IEnumerable<DeliveryChannelKind>? channels = null,
        CancellationToken ct = default)
    {
        var hub = RequireConnected();
        var request = new MenuSyncRequest
        {
            Menu = menu,
            Channels = channels?.ToList() ?? new List<DeliveryChannelKind>(),
        };
        return hub.InvokeAsync<RelayOperationResult>("SyncMenu", request, ct);
    }

    public Task<RelayOperationResult> SetItemAvailabilityAsync(
        IEnumerable<ItemAvailabilityChange> changes,
        IEnumerable<DeliveryChannelKind>? channels = null,
        CancellationToken ct = default)
    {
        var hub = RequireConnected();
        var request = new ItemAvailabilityRequest
        {
            Changes = changes.ToList(),
            Channels = channels?.ToList() ?? new List<DeliveryChannelKind>(),
        };
        return hub.InvokeAsync<RelayOperationResult>("SetItemAvailability", request, ct);
    }

    public Task<RelayOperationResult> SetStoreStatusAsync(
        bool isOpen,
        int? closeForMinutes = null,
        IEnumerable<DeliveryChannelKind>? channels = null,
        CancellationToken ct = default)
    {
        var hub = RequireConnected();
        var request = new StoreStatusRequest
        {
            IsOpen = isOpen,
            CloseForMinutes = closeForMinutes,
            Channels = channels?.ToList() ?? new List<DeliveryChannelKind>(),
        };
        return hub.InvokeAsync<RelayOperationResult>("SetStoreStatus", request, ct);
    }

    /// <summary>
    /// Cancels the lifetime before stopping the hub, so the Closed handler sees cancellation and
    /// does not start a new connect loop; errors from the background tasks are swallowed.
    /// </summary>
    public async Task StopAsync()
    {
        _lifetime?.Cancel();
        if (_hub is not null)
        {
            try
            {
                await _hub.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Durdurma hatası");
            }
        }
        if (_connectLoop != null)
        {
            try { await _connectLoop.ConfigureAwait(false); } catch { }
        }
        if (_flushPump != null)
        {
            try { await _flushPump.ConfigureAwait(false); } catch { }
        }
        SetState(RelayConnectionState.Disconnected);
    }

    /// <summary>
    /// Stops first so no background task is still using the hub, the token source or the lock when
    /// they are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        if (_hub is not null)
            await _hub.DisposeAsync().ConfigureAwait(false);
        _lifetime?.Dispose();
        _outboxLock.Dispose();
    }
}

/// <summary>Relay'in taşıdığı sipariş zarfı (<c>OrderReceived</c> olayı).</summary>
public sealed class RelayOrderEnvelope
{
    /// <summary>
    /// Used both as the dedupe key in HandleOrderAsync and as the argument of AckOrder.
    /// </summary>
    public Guid OrderId { get; set; }
    public Model.DeliveryOrder Order { get; set; } = new();
    public DateTimeOffset SentAt { get; set; }
    public int DeliveryAttempt { get; set; }
}

/// <summary>Relay'in taşıdığı iptal zarfı (<c>OrderCancelled</c> olayı).</summary>
public sealed class RelayCancelEnvelope
{
    public Guid OrderId { get; set; }
    public DeliveryChannelKind Channel { get; set; }
    public string ChannelOrderId { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>Relay'in taşıdığı kanal-taraflı durum zarfı (<c>ChannelStatusChanged</c>).</summary>
public sealed class RelayChannelStatusEnvelope
{
    public Guid OrderId { get; set; }
    public DeliveryOrderStatus Status { get; set; }
    public string? Message { get; set; }
    public DateTimeOffset At { get; set; }
}

/// <summary>Relay'in taşıdığı mağaza erişilebilirlik zarfı (<c>StoreAvailabilityChanged</c>).</summary>
public sealed class RelayStoreAvailabilityEnvelope
{
    public DeliveryChannelKind Channel { get; set; }
    public bool IsOpen { get; set; }
    public DateTimeOffset At { get; set; }
}
