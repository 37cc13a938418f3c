/*
 * Implements IDeliveryChannel for Migros Yemek without any working channel calls. Every order,
 * status, menu, availability and store-hours method returns a task already faulted with
 * ChannelContractPendingException. One shared helper builds these tasks and labels each with its
 * operation name. Only Kind and Capabilities answer normally. Capabilities reports polling intake
 * at a 20-second interval with ContractAvailable false, so callers can check it before scheduling
 * work on this channel.
 */
using Galvotec.Pos.Delivery.Channels.Webhooks;
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Migros;

/// <summary>
/// Migros Yemek adaptörü — <b>sözleşmesi elimizde henüz yok.</b>
///
/// <para>
/// Sözleşme gelene kadar her metot <see cref="ChannelContractPendingException"/> ile
/// biten bir görev döndürür; imzalar aynı kalır. Çekme modu bkz.
/// <see cref="ChannelCapabilities"/>.
/// </para>
/// </summary>
public sealed class MigrosYemekChannel : IDeliveryChannel
{
    public DeliveryChannelKind Kind => DeliveryChannelKind.MigrosYemek;

    /// <summary>
    /// Task.FromException returns a faulted task instead of throwing. A caller therefore sees the
    /// exception only when awaiting or inspecting the task, not at the call itself. The op string
    /// names the operation inside the exception.
    /// </summary>
    private static Task<T> Pending<T>(string op) =>
        Task.FromException<T>(new ChannelContractPendingException(DeliveryChannelKind.MigrosYemek, op));

    public Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(ChannelStoreContext ctx, CancellationToken ct = default) =>
        Pending<IReadOnlyList<DeliveryOrder>>("sipariş çekme");

    public Task<ChannelResult> AcceptAsync(ChannelStoreContext ctx, DeliveryOrder order, int preparationMinutes, CancellationToken ct = default) =>
        Pending<ChannelResult>("kabul");

    public Task<ChannelResult> RejectAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default) =>
        Pending<ChannelResult>("ret");

    public Task<ChannelResult> MarkPreparingAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Pending<ChannelResult>("hazırlanıyor");

    public Task<ChannelResult> MarkReadyAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Pending<ChannelResult>("hazır");

    public Task<ChannelResult> MarkOnTheWayAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Pending<ChannelResult>("yolda");

    public Task<ChannelResult> MarkHandedToCourierAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Pending<ChannelResult>("kuryeye teslim");

    public Task<ChannelResult> MarkDeliveredAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default) =>
        Pending<ChannelResult>("teslim");

    public Task<ChannelResult> CancelAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string? note, CancellationToken ct = default) =>
        Pending<ChannelResult>("iptal");

    /// <summary>Sözleşme bunun nasıl yapılacağını (pull / push / tek istek) belirleyecek.</summary>
    public Task<ChannelResult> PushMenuAsync(ChannelStoreContext ctx, MenuSnapshot menu, CancellationToken ct = default) =>
        Pending<ChannelResult>("menü gönderme");

    public Task<ChannelResult> SetItemAvailabilityAsync(ChannelStoreContext ctx, IReadOnlyList<ItemAvailabilityChange> changes, CancellationToken ct = default) =>
        Pending<ChannelResult>("ürün stok durumu");

    /// <summary>
    /// isOpen and closeFor are not read, like every other argument the channel methods in this
    /// class receive.
    /// </summary>
    public Task<ChannelResult> SetStoreOpenAsync(ChannelStoreContext ctx, bool isOpen, TimeSpan? closeFor = null, CancellationToken ct = default) =>
        Pending<ChannelResult>("restoran aç/kapat");

    /// <summary>
    /// Built once per instance by the initializer; the getter returns that same object on every
    /// access.
    /// </summary>
    public ChannelCapabilities Capabilities { get; } = new()
    {
        IntakeMode = OrderIntakeMode.Polling,
        ContractAvailable = false,
        PollingInterval = TimeSpan.FromSeconds(20),
        Notes = "Sözleşme gelince doldurulacak. Başvuru: Migros Yemek iş ortaklığı / POS firması kaydı.",
    };
}
