/*
 * Simulates a delivery partner channel for tests by keeping two views of each order: the instance
 * handed to the POS through a pending queue, and a JSON-cloned copy that holds the channel's own
 * status. Every outbound call first passes through Inject, which logs the call and may consume a
 * queued fault. Status calls then go through Move, which checks the transition with
 * DeliveryOrderStateMachine and updates the clone under a lock. Menu pushes, item availability and
 * store open state are kept in public properties so tests can inspect them afterwards.
 */
using System.Collections.Concurrent;
using System.Net;
using Galvotec.Pos.Delivery.Channels;
using Galvotec.Pos.Delivery.Channels.Trendyol;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.State;

namespace Galvotec.Pos.Delivery.Simulation;

/// <summary>
/// Kanal simülatörü — gerçek bir partner gibi davranır: sipariş üretir (FetchNewOrders), durumları kabul eder ve
/// tutarlı kurallarla geçirir (geçersiz geçiş = 409), menü/çalışma durumu/ürün stoğu besler, arıza enjekte eder
/// (ör. "sonraki 3 gönderim 503").
/// </summary>
public sealed class SimulatedDeliveryChannel : IDeliveryChannel
{
    /// <summary>
    /// Holds orders not yet fetched. FetchNewOrdersAsync returns these same instances, while
    /// _channelOrders keeps separate clones, so POS-side edits to a fetched order never change the
    /// channel's status.
    /// </summary>
    private readonly ConcurrentQueue<DeliveryOrder> _pending = new();
    private readonly ConcurrentDictionary<string, DeliveryOrder> _channelOrders = new(); // kanalın "neler oluyor" görünümü
    /// <summary>
    /// Every Inject call is appended here in order, whether or not it was failed; Calls exposes an
    /// array copy of it.
    /// </summary>
    private readonly ConcurrentQueue<SimulatedCall> _calls = new();
    private readonly TimeProvider _time;
    /// <summary>
    /// The sign selects the fault type and the magnitude is how many calls remain. FailNext(3)
    /// stores 3, so the next three calls return 503 (3→2→1→0). FailNext(2, false) stores -2, so two
    /// calls return 400 (-2→-1→0). Zero means no fault, and each FailNext call replaces whatever
    /// count was left.
    /// </summary>
    private int _failNext;

    public SimulatedDeliveryChannel(DeliveryChannelKind kind, TimeProvider? time = null, OrderGenerator? generator = null)
    {
        Kind = kind;
        _time = time ?? TimeProvider.System;
        // The default generator uses the same time provider, so generated order times follow a
        // fake clock when one is given.
        Generator = generator ?? new OrderGenerator(time: _time);
        Capabilities = new ChannelCapabilities
        {
            IntakeMode = kind is DeliveryChannelKind.TrendyolYemek or DeliveryChannelKind.Yemeksepeti
                ? OrderIntakeMode.Webhook
                : OrderIntakeMode.Polling,
            ContractAvailable = true,
            SupportsMenuPush = true,
            SupportsItemAvailability = true,
            SupportsStoreStatus = true,
            SupportsPreparingStatus = true,
            PollingInterval = TimeSpan.FromSeconds(5),
            AcceptanceSla = TimeSpan.FromMinutes(5),
            Notes = "Simülatör"
        };
    }

    public DeliveryChannelKind Kind { get; }
    public ChannelCapabilities Capabilities { get; }
    public OrderGenerator Generator { get; }
    public IReadOnlyCollection<SimulatedCall> Calls => _calls.ToArray();

    public bool StoreOpen { get; private set; } = true;
    public MenuSnapshot? LastMenu { get; private set; }
    public Dictionary<string, bool> ItemAvailability { get; } = new();

    /// <summary>Sonraki <paramref name="count"/> çağrı başarısız olur. <paramref name="retryable"/> false ise 400 tipi
    /// kalıcı hata (yeniden denenmez).</summary>
    public void FailNext(int count, bool retryable = true) =>
        Interlocked.Exchange(ref _failNext, retryable ? count : -count);

    /// <summary>Kanalda yeni bir sipariş oluşturur. Çağıran fetch-döngüsü yoklar.</summary>
    public DeliveryOrder EnqueueOrder(string channelStoreId, FulfillmentType? fulfillment = null, PaymentKind? payment = null)
    {
        var o = Generator.Next(Kind, channelStoreId, fulfillment, payment);
        EnqueueOrder(o);
        return o;
    }

    public void EnqueueOrder(DeliveryOrder order)
    {
        // Storing to the indexer overwrites any existing entry with the same ChannelOrderId and
        // resets its channel status. The pending queue still receives a second entry for that id.
        _channelOrders[order.ChannelOrderId] = Clone(order);
        _pending.Enqueue(order);
    }

    /// <summary>Kanaldaki son durum (testlerin gözünden). Yoksa null.</summary>
    public DeliveryOrderStatus? ChannelStatusOf(string channelOrderId) =>
        _channelOrders.TryGetValue(channelOrderId, out var o) ? o.Status : null;

    private ChannelResult? Inject(string op, string store, string? orderId, string? detail = null)
    {
        // The call is recorded before the fault decision, so injected failures also show up in
        // Calls.
        _calls.Enqueue(new SimulatedCall(op, store, orderId, _time.GetUtcNow(), detail));
        var v = Volatile.Read(ref _failNext);
        // The counter is decremented only if it still equals the value just read. If another
        // thread changed it in between, the CompareExchange fails and this call goes through with
        // no fault.
        if (v > 0 && Interlocked.CompareExchange(ref _failNext, v - 1, v) == v)
            return ChannelResult.Fail($"Simülatör: {op} geçici hata (503).", retryable: true, httpStatus: 503);
        if (v < 0 && Interlocked.CompareExchange(ref _failNext, v + 1, v) == v)
            return ChannelResult.Fail($"Simülatör: {op} kalıcı hata (400).", retryable: false, httpStatus: 400);
        return null;
    }

    /// <summary>Kanal tarafındaki sipariş akışı + geçiş kuralı denetimi (gerçek kanal 409 döner — aynı hali simülatör de).</summary>
    private ChannelResult Move(ChannelStoreContext ctx, DeliveryOrder order, string op, DeliveryOrderStatus to)
    {
        var fault = Inject(op, ctx.ChannelStoreId, order.ChannelOrderId);
        if (fault is not null) return fault;

        // An order the simulator never enqueued is adopted here, and a clone of the POS's copy
        // becomes its starting channel state.
        var co = _channelOrders.GetOrAdd(order.ChannelOrderId, _ => Clone(order));
        // Locking the channel-side order serializes this check-then-set with CancelFromChannel,
        // which locks the same object.
        lock (co)
        {
            // A repeated target succeeds without any rule check. Accepting twice, or cancelling an
            // order that is already cancelled, returns Ok.
            if (co.Status == to) return ChannelResult.Ok(); // idempotent
            // A cancellation made on the channel side beats every other POS transition and returns
            // a non-retryable 409.
            if (co.Status == DeliveryOrderStatus.Cancelled)
                return ChannelResult.Fail("Simülatör: sipariş kanalda iptal edilmiş (409).", retryable: false, httpStatus: (int)HttpStatusCode.Conflict);
            // The rules are checked as POS-originated and depend on the order's fulfillment type.
            var check = DeliveryOrderStateMachine.Check(co.Status, to, co.Fulfillment, StatusSource.Pos);
            if (!check.Succeeded)
                return ChannelResult.Fail($"Simülatör: {check.Error}", retryable: false, httpStatus: (int)HttpStatusCode.Conflict);
            co.Status = to;
        }
        return ChannelResult.Ok();
    }

    public Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(ChannelStoreContext ctx, CancellationToken ct = default)
    {
        // Unlike the other operations, a fetch fault is thrown as ChannelCallException instead of
        // being returned.
        if (Inject("fetch", ctx.ChannelStoreId, null) is { } fault) throw new ChannelCallException(fault);
        // Kuyruktakiler YALNIZ bu mağaza için toplanır — başka mağazanın siparişini çekip tekrar enqueue ETMEK
        // sonsuz döngüdür (tüketip yeniden doldurup durur). Bu yüzden kuyruk boşaltılıp eşleşmeyenler geri konur.
        var taken = new List<DeliveryOrder>();
        var returned = new List<DeliveryOrder>();
        while (_pending.TryDequeue(out var o))
        {
            if (o.ChannelStoreId == ctx.ChannelStoreId) taken.Add(o);
            else returned.Add(o);
        }
        foreach (var o in returned) _pending.Enqueue(o);
        // The taken list holds the original queued instances, not the clones.
        return Task.FromResult<IReadOnlyList<DeliveryOrder>>(taken);
    }

    /// <summary>
    /// preparationMinutes only appears in the logged op label. Reject and cancel likewise record
    /// only the reason and ignore the note.
    /// </summary>
    public Task<ChannelResult> AcceptAsync(ChannelStoreContext ctx, DeliveryOrder order, int preparationMinutes, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, $"accept({preparationMinutes})", DeliveryOrderStatus.Accepted));

    public Task<ChannelResult> RejectAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, $"reject({reason})", DeliveryOrderStatus.Rejected));

    public Task<ChannelResult> MarkPreparingAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, "preparing", DeliveryOrderStatus.Preparing));

    public Task<ChannelResult> MarkReadyAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, "ready", DeliveryOrderStatus.Ready));

    public Task<ChannelResult> MarkOnTheWayAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, "on-the-way", DeliveryOrderStatus.OnTheWay));

    public Task<ChannelResult> MarkHandedToCourierAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, "handed-to-courier", DeliveryOrderStatus.HandedToCourier));

    public Task<ChannelResult> MarkDeliveredAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, "delivered", DeliveryOrderStatus.Delivered));

    public Task<ChannelResult> CancelAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default) =>
        Task.FromResult(Move(ctx, order, $"cancel({reason})", DeliveryOrderStatus.Cancelled));

    public Task<ChannelResult> PushMenuAsync(ChannelStoreContext ctx, MenuSnapshot menu, CancellationToken ct = default)
    {
        // The product count is computed and logged even when the call is then failed. On success
        // LastMenu is replaced as a whole.
        if (Inject("push-menu", ctx.ChannelStoreId, null, $"{menu.AllProducts().Count()} ürün") is { } fault) return Task.FromResult(fault);
        LastMenu = menu;
        return Task.FromResult(ChannelResult.Ok());
    }

    public Task<ChannelResult> SetItemAvailabilityAsync(ChannelStoreContext ctx, IReadOnlyList<ItemAvailabilityChange> changes, CancellationToken ct = default)
    {
        if (Inject("item-availability", ctx.ChannelStoreId, null, string.Join(",", changes.Select(c => $"{c.ChannelItemId}={c.IsAvailable}"))) is { } fault)
            return Task.FromResult(fault);
        lock (ItemAvailability)
        {
            // Changes with a null ChannelItemId are skipped. When one id appears twice in a batch,
            // the later entry wins.
            foreach (var c in changes.Where(c => c.ChannelItemId is not null))
                ItemAvailability[c.ChannelItemId!] = c.IsAvailable;
        }
        return Task.FromResult(ChannelResult.Ok());
    }

    public Task<ChannelResult> SetStoreOpenAsync(ChannelStoreContext ctx, bool isOpen, TimeSpan? closeFor = null, CancellationToken ct = default)
    {
        // closeFor is not stored; only the open flag changes.
        if (Inject(isOpen ? "open" : "close", ctx.ChannelStoreId, null) is { } fault) return Task.FromResult(fault);
        StoreOpen = isOpen;
        return Task.FromResult(ChannelResult.Ok());
    }

    /// <summary>Müşteri/kanal sipariş sonrası iptal etti.</summary>
    public void CancelFromChannel(string channelOrderId)
    {
        // Unknown ids are ignored. This bypasses both Inject and the state machine, so it is not
        // logged, and even a delivered order becomes Cancelled.
        if (_channelOrders.TryGetValue(channelOrderId, out var o)) lock (o) o.Status = DeliveryOrderStatus.Cancelled;
    }

    /// <summary>
    /// The JSON round-trip produces an independent object, so channel-side status changes and
    /// POS-side changes never touch each other.
    /// </summary>
    private static DeliveryOrder Clone(DeliveryOrder o) =>
        DeliveryJson.Deserialize<DeliveryOrder>(DeliveryJson.Serialize(o))!;
}
