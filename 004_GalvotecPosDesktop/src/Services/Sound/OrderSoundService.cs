/*
 * Turns realtime order events into queued chimes and spoken announcements, and tracks which
 * delivery orders still await approval. Incoming events go through Alarm into the scheduler under
 * _gate. When an order is due, the taskbar is flashed and Raise is called. Queued alarms are
 * played one at a time on a background STA thread by PlayOne: the chime first, then either TTS or
 * a recorded voice. Acknowledging the last tracked order, muting or disposing clears the queue and
 * cancels the current playback by swapping the shared cancellation source. Indicator properties
 * are re-raised through the UI dispatcher.
 */
using System.Collections.Concurrent;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.Realtime;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// Sipariş zilleri ve sesli duyurular. Olaylar SignalR (<see cref="IRealtimeService"/>) üzerinden gelir.
///
/// <b>Ses çalma iki aşamalıdır:</b> 1) sinyal; 2) duyuru (TTS ya da kayıtlı ses dosyası).
/// Ses oynatma, kuyruğu sırayla tüketen arka plan iş parçacığındadır.
/// </summary>
public sealed partial class OrderSoundService : ObservableObject, IOrderSoundService, IDisposable
{
    /// <summary>Test gözlem kancası: kuyruktaki çalma sayısı.</summary>
    internal int QueuedCount => _queue.Count;

    internal OrderAlertScheduler Scheduler => _scheduler;

    /// <summary>
    /// One queue entry. IsPreview skips coalescing and the mute/enabled check, and Options
    /// overrides the stored settings for that play only. IsReminder selects the reminder voice
    /// clip.
    /// </summary>
    internal readonly record struct QueuedAlarm(SoundChannel Channel, bool IsPreview, SoundPreview? Options = null, bool IsReminder = false);

    private readonly ISoundSettingsStore _settings;
    private readonly ISoundLibrary _library;
    private readonly ISoundOutput _output;
    private readonly ISpeechAnnouncer _speech;
    private readonly IWindowAttention _attention;
    private readonly IRealtimeService _realtime;
    private readonly IUiDispatcher _ui;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly IDeviceCredentialStore? _device;
    private readonly IPosApi? _api;
    private readonly object _gate = new();
    /// <summary>
    /// Tracks known orders and the mute end time; every access goes through _gate because events,
    /// timers and the worker thread touch it concurrently.
    /// </summary>
    private readonly OrderAlertScheduler _scheduler = new();
    /// <summary>
    /// Ids raised as phone orders from other devices; ReconcileAsync skips these when asking the
    /// API about delivery orders.
    /// </summary>
    private readonly HashSet<Guid> _alreadyAlerted = [];
    private readonly BlockingCollection<QueuedAlarm> _queue = new(new ConcurrentQueue<QueuedAlarm>());
    /// <summary>
    /// At most one non-preview entry per channel waits in the queue; the value records whether that
    /// waiting entry is a reminder.
    /// </summary>
    private readonly Dictionary<SoundChannel, bool> _pending = [];
    /// <summary>
    /// Replaced rather than reset on each cancel, so each play uses the token captured when it was
    /// dequeued.
    /// </summary>
    private CancellationTokenSource _muteCts = new();
    private readonly Thread? _worker;
    private readonly IDisposable? _hourRing;
    private bool _disposed;
    private readonly IRelayCommand _muteCommand;
    private readonly IRelayCommand _unmuteCommand;
    /// <summary>
    /// 5 dakikalık susturma: bir süreliğine sus, sonra kendiliğinden açılsın.
    /// </summary>
    public static readonly TimeSpan DefaultMute = TimeSpan.FromMinutes(5);

    // Duyuru ile ses bomba gibi çarpışmasın; aynı zamanda ilk ses ile sinyal arasında küçük bir soluk.
    private static readonly TimeSpan WorkerResetInterval = TimeSpan.FromMilliseconds(150);

    public OrderSoundService(
        ISoundSettingsStore settings, ISoundLibrary library, ISoundOutput output,
        ISpeechAnnouncer speech, IWindowAttention attention,
        IRealtimeService realtime, IUiDispatcher ui, TimeProvider time, ILogger<OrderSoundService> log,
        IDeviceCredentialStore? device = null, IPosApi? api = null, bool startWorker = true)
    {
        _settings = settings;
        _library = library;
        _output = output;
        _speech = speech;
        _attention = attention;
        _realtime = realtime;
        _ui = ui;
        _time = time;
        _log = log;
        _device = device;
        _api = api;

        _realtime.DeliveryOrderChanged += OnDeliveryOrderChanged;
        _realtime.OrderChanged += OnOrderChanged;
        _realtime.Resynced += OnResynced;

        _muteCommand = new RelayCommand(MuteDefault);
        _unmuteCommand = new RelayCommand(Unmute, () => IsMuted);

        // With startWorker false there is no thread and no timer, and queued alarms play only when
        // DrainQueue is called.
        if (startWorker)
        {
            _worker = new Thread(WorkLoop) { IsBackground = true, Name = "sound" };
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
            // Calls Raise once a second, starting one second after construction.
            _hourRing = time.CreateTimer(_ => Raise(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>5 dakika sustur (şerit düğmesi).</summary>

    public IRelayCommand MuteFiveMinutesCommand => _muteCommand;

    /// <summary>Elle açış.</summary>

    public IRelayCommand UnmuteCommand => _unmuteCommand;

    /// <summary>Susturma sürüyorsa bitiş anı, yoksa <c>null</c>.</summary>
    public DateTimeOffset? MutedUntil
    {
        get
        {
            lock (_gate)
            {
                // Returns null once the end time has passed, even while the scheduler still holds
                // the old MutedUntil value.
                return _scheduler.IsMuted(_time.GetUtcNow()) ? _scheduler.MutedUntil : null;
            }
        }
    }

    /// <summary>Şerit simgesinin altında yazacak metin.</summary>
    public string? MuteText
    {
        get
        {
            if (MutedUntil is not { } until)
            {
                return null;
            }

            // For a mute ending at 14:35 local time this yields "Sesler 14:35 tarihine kadar
            // susturuldu".
            return string.Format(
                CultureInfo.GetCultureInfo("tr-TR"),
                "Sesler {0:HH:mm} tarihine kadar susturuldu",
                TimeZoneInfo.ConvertTime(until, _time.LocalTimeZone));
        }
    }

    /// <summary>Bilinen, çalınmayı bekleyen sipariş sayısı (teşhis).</summary>

    public int PendingCount { get { lock (_gate) { return _scheduler.Count; } } }

    /// <summary>TTS motoru kurulu mu?</summary>

    public bool SpeechAvailable => _speech.IsAvailable;

    /// <summary>Teşhis için sistemin seçtiği ses.</summary>

    public string? SpeechVoiceName => _speech.VoiceName;

    #region Önemli olayların

    public void OnDeliveryOrderReceived(DeliveryOrderEvent e)
    {
        var pending = e.Status == DeliveryOrderStatus.Received;

        // Uses the approval window length taken from the event's own timestamps, added to the
        // local clock. For example, At 12:00 and AcceptBy 12:03 gives now + 3 min. An AcceptBy at
        // or before At gives a deadline of now.
        DateTimeOffset? deadline = pending && e.AcceptBy is { } accept
            ? _time.GetUtcNow() + (accept > e.At ? accept - e.At : TimeSpan.Zero)
            : null;

        // Only orders still in Received are tracked and wait for approval; other statuses sound
        // once and are then dropped.
        Alarm(e.Id, SoundChannels.FromDelivery(e.Channel), pending, deadline, pending);
    }

    public void NotifyPhoneOrder(Guid orderId)
    {
        if (!_settings.Current.PhoneOrdersFromOtherDevices)
        {
            return;
        }

        lock (_gate)
        {
            // Recorded before Alarm so ReconcileAsync never treats this id as a delivery order.
            _alreadyAlerted.Add(orderId);
        }

        Alarm(orderId, SoundChannel.Telefon, false, null, false);
    }

    /// <summary>
    /// Alarmı planlar. <paramref name="track"/> false ise sipariş alarm verildikten sonra takipten düşülür.
    /// </summary>
    private void Alarm(Guid id, SoundChannel channel, bool awaitingApproval, DateTimeOffset? deadline,
        bool track)
    {
        bool due;
        lock (_gate)
        {
            // Add decides whether the order should sound now; a false result means nothing
            // happens, not even a taskbar flash.
            due = _scheduler.Add(id, channel, _time.GetUtcNow(), awaitingApproval, deadline);
        }
        if (!due)
        {
            return;
        }

        _log.LogInformation("Paramurcu ({Channel}): {Id}", channel, id);

        if (_settings.Current.FlashTaskbar)
        {
            _attention.Request();
        }

        Raise();

        // Untracked alarms are removed right after Raise, so they never keep the pending count
        // above zero.
        if (!track)
        {
            lock (_gate)
            {
                _scheduler.Remove(id);
            }
        }

        RefreshIndicator();
    }

    private void OnDeliveryOrderChanged(object? sender, DeliveryOrderEvent e)
    {
        if (e.Status != DeliveryOrderStatus.Received)
        {
            Acknowledge(e.Id);
        }
    }

    private void OnOrderChanged(object? sender, OrderChangedEvent e)
    {
        // Only newly opened delivery orders count as phone orders. Events without an origin
        // device, or from this device, are skipped, and so is everything when no device credential
        // exists.
        if (e.ChangeKind != OrderChangeKinds.Opened || e.Type != OrderType.Delivery)
        {
            return;
        }

        var byDevice = e.ByDeviceId;
        if (byDevice is not { } origin)
        {
            return;
        }

        var credential = _device?.Current;
        if (credential is null || credential.DeviceId == origin)
        {
            return;
        }

        NotifyPhoneOrder(e.OrderId);
    }

    private void OnResynced(object? sender, EventArgs e)
        => _ = ReconcileAsync();

    internal async Task ReconcileAsync()
    {
        if (_api is null)
        {
            return;
        }

        Guid[] ids;
        lock (_gate)
        {
            // Ids are copied under the lock because the API calls below await and must not hold
            // _gate.
            ids = _scheduler.Keys.Where(PendingKept).ToArray();
        }

        foreach (var id in ids)
        {
            try
            {
                // Any status other than Received means the order was handled elsewhere. A
                // not-found response also acknowledges it. Other errors are logged, and the loop
                // goes on with the next id.
                var order = await _api.GetDeliveryOrderAsync(id).ConfigureAwait(false);
                if (order.Status != DeliveryOrderStatus.Received)
                {
                    Acknowledge(id);
                }
            }
            catch (ApiException x) when (x.IsNotFound)
            {
                Acknowledge(id);
            }
            catch (Exception x)
            {
                _log.LogDebug("Daremade geride ({Message})", x.Message);
            }
        }
    }

    #endregion

    #region Onay / sustur / önizleme

    private bool PendingKept(Guid id) => !_alreadyAlerted.Contains(id);

    public void Acknowledge(Guid id)
    {
        bool dropped;
        bool allAck;
        lock (_gate)
        {
            dropped = _scheduler.Remove(id);
            _alreadyAlerted.Remove(id);
            // Computed in the same lock as the removal, so only the call that empties the
            // scheduler stops the sound.
            allAck = _scheduler.Count == 0;
        }
        // Unknown or already acknowledged ids change nothing.
        if (!dropped)
        {
            return;
        }

        if (allAck)
        {
            // The queue is emptied before cancelling, so the worker does not pick up another
            // queued play with the fresh token.
            ClearQueue();
            CancelPlaying();
            _attention.Clear();
        }

        RefreshIndicator();
    }

    public void MuteFor(TimeSpan duration)
    {
        lock (_gate)
        {
            // The mute ends by time comparison in IsMuted and PlayOne; no timer is needed to lift
            // it.
            _scheduler.MutedUntil = _time.GetUtcNow() + duration;
        }

        ClearQueue();
        CancelPlaying();
        RefreshIndicator();
    }

    public void Unmute()
    {
        lock (_gate)
        {
            _scheduler.MutedUntil = null;
        }

        RefreshIndicator();
        // Raise runs straight away instead of waiting up to a second for the next timer tick.
        Raise();
    }

    private void MuteDefault() => MuteFor(DefaultMute);

    /// <summary>
    /// Önizleme çalar; o an çalan sesi keser. <paramref name="options"/> null ise kayıtlı ayarlarla çalınır.
    /// </summary>
    public void Preview(SoundChannel channel, SoundPreview? options = null)
        => Enqueue(new QueuedAlarm(channel, IsPreview: true, options), cancelPlaying: true);

    private void Enqueue(QueuedAlarm alarm, bool cancelPlaying = false)
    {
        lock (_gate)
        {
            if (!alarm.IsPreview)
            {
                // Coalesces per channel: a second alarm for a channel already waiting is dropped.
                // If the waiting entry is a reminder and the new alarm is not, the flag is
                // downgraded so the new-order voice plays instead.
                if (_pending.TryGetValue(alarm.Channel, out var stale))
                {
                    if (stale && !alarm.IsReminder)
                    {
                        _pending[alarm.Channel] = false;
                    }

                    return;
                }

                _pending[alarm.Channel] = alarm.IsReminder;
            }
        }

        if (cancelPlaying)
        {
            CancelPlaying();
        }

        // Added outside the lock; BlockingCollection handles its own synchronisation.
        _queue.Add(alarm);
    }

    #endregion

    #region Ses iş parçacığı

    /// <summary>Ses iş parçacığı: olayları sırayla çal. <see cref="_queue"/> tamamlanana kadar bekler.</summary>
    private void WorkLoop()
    {
        try
        {
            // Blocks while the queue is empty, and ends once CompleteAdding was called and the
            // remaining items are taken.
            foreach (var alarm in _queue.GetConsumingEnumerable())
            {
                CancellationToken token;
                lock (_gate)
                {
                    // Captured per item, so a CancelPlaying during this play cancels only the
                    // plays that already hold the old token.
                    token = _muteCts.Token;
                }

                PlayOne(alarm, token);
            }
        }
        catch (ObjectDisposedException)
        {
            // Dispose sıralamayı bitirir; sorun yok.
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding olabilir
        }
    }

    /// <summary>Kuyruktakileri bu iş parçacığında sırayla çalar (test kancası).</summary>
    internal void DrainQueue()
    {
        while (_queue.TryTake(out var alarm))
        {
            CancellationToken token;
            lock (_gate)
            {
                token = _muteCts.Token;
            }

            PlayOne(alarm, token);
        }
    }

    /// <summary>Tek bir çalma: sinyal, ardından duyuru.</summary>
    private void PlayOne(QueuedAlarm alarm, CancellationToken token)
    {
        lock (_gate)
        {
            // Takes the coalesced flag and frees the channel slot, so a new alarm for this channel
            // can be queued while this one plays.
            if (!alarm.IsPreview && _pending.Remove(alarm.Channel, out var reminder))
            {
                alarm = alarm with { IsReminder = reminder };
            }
        }

        try
        {
            var settings = _settings.Current;
            if (!alarm.IsPreview)
            {
                lock (_gate)
                {
                    // Mute and the enabled setting are checked at play time. As a result, alarms
                    // queued before a mute are silently skipped.
                    if (_scheduler.IsMuted(_time.GetUtcNow()) || !settings.Enabled)
                    {
                        return;
                    }
                }
            }

            // Precedence: preview options, then the plain setting for previews, then the
            // time-of-day volume from the local clock. Zero or less plays nothing at all.
            var volume = alarm.Options?.Volume
                ?? (alarm.IsPreview
                    ? settings.Volume
                    : settings.EffectiveVolume(TimeOnly.FromDateTime(_time.GetLocalNow().DateTime)));
            var announce = alarm.Options?.Announce ?? settings.AnnounceEnabled;
            var useCustom = alarm.Options?.UseCustomAnnouncement ?? settings.UseCustomAnnouncement;
            var template = alarm.Options?.Template ?? settings.AnnounceTemplate;

            if (volume <= 0)
            {
                return;
            }

            _output.Play(_library.Get(alarm.Channel), volume, token);
            // A cancel during the chime also skips the announcement.
            if (token.IsCancellationRequested || !announce)
            {
                return;
            }

            if (useCustom)
            {
                if (!_speech.IsAvailable)
                {
                    return;
                }

                // WaitOne returns early when the token is cancelled, so the pause never delays a
                // mute or an acknowledgement.
                token.WaitHandle.WaitOne(WorkerResetInterval);
                _speech.Speak(SoundChannels.Announcement(template, alarm.Channel), volume, token);
            }
            else
            {
                // May be null for a channel without a recorded voice; then only the chime plays.
                var voice = _library.GetVoice(alarm.Channel, alarm.IsReminder);
                if (voice is not null)
                {
                    token.WaitHandle.WaitOne(WorkerResetInterval);
                    if (!token.IsCancellationRequested)
                    {
                        _output.Play(voice, volume, token);
                    }
                }
            }

            // The trailing pause keeps this play from running straight into the next queued one.
            token.WaitHandle.WaitOne(WorkerResetInterval);
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            // Every failure except out-of-memory is logged here, so one bad clip or speech error
            // does not end the worker loop.
            _log.LogWarning(x, "Ses çalınamadı ({Channel})", alarm.Channel);
        }
    }

    /// <summary>Kuyrukta bekleyen çalmaları atar.</summary>
    private void ClearQueue()
    {
        while (_queue.TryTake(out _)) { }
        // _pending must be cleared with the queue, or the emptied channels would keep rejecting
        // new alarms.
        lock (_gate) { _pending.Clear(); }
    }

    /// <summary>Çalan sesi keser; sonraki çalmalar yeni bir jetonla başlar.</summary>
    private void CancelPlaying()
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            // The swap happens under the lock, and Cancel runs outside it, so callbacks registered
            // on the old token cannot contend for _gate.
            old = _muteCts;
            _muteCts = new CancellationTokenSource();
        }

        old.Cancel();
    }

    /// <summary>
    /// Posted to the UI dispatcher because callers run on realtime, timer and worker threads.
    /// </summary>
    private void RefreshIndicator() => _ui.Post(NotifyIndicator);

    private void NotifyIndicator()
    {
        OnPropertyChanged(nameof(IsMuted));
        OnPropertyChanged(nameof(MutedUntil));
        OnPropertyChanged(nameof(MuteText));
        OnPropertyChanged(nameof(PendingCount));
        UnmuteCommand.NotifyCanExecuteChanged();
    }

    #endregion

    public void Dispose()
    {
        // A second call returns at once; the event handlers are unhooked only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _realtime.DeliveryOrderChanged -= OnDeliveryOrderChanged;
        _realtime.OrderChanged -= OnOrderChanged;
        _realtime.Resynced -= OnResynced;
        _hourRing?.Dispose();

        CancelPlaying();
        // Lets WorkLoop finish; afterwards Enqueue's _queue.Add throws InvalidOperationException.
        _queue.CompleteAdding();
    }
}
