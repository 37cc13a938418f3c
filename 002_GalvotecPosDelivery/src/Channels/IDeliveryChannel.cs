/*
 * Defines the operations every delivery-channel adapter offers the POS: fetching new orders,
 * moving an order through its lifecycle, and pushing the menu, item availability and store open
 * state. Every method takes a ChannelStoreContext for the store being acted on and reports its
 * outcome as a ChannelResult.
 */
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels;

/// <summary>
/// Bir teslimat kanalı adaptörü (Yemeksepeti, Getir, ...).
/// </summary>
public interface IDeliveryChannel
{
    DeliveryChannelKind Kind { get; }
    ChannelCapabilities Capabilities { get; }

    /// <summary>OrderIntakeMode.Polling olan kanallar için.</summary>
    Task<IReadOnlyList<DeliveryOrder>> FetchNewOrdersAsync(ChannelStoreContext ctx, CancellationToken ct = default);

    /// <summary>preparationMinutes → yöneticinin seçtiği hazırlık süresi.</summary>
    Task<ChannelResult> AcceptAsync(ChannelStoreContext ctx, DeliveryOrder order, int preparationMinutes, CancellationToken ct = default);

    /// <summary>
    /// Reject and cancel both carry a RejectReason plus a free-text note, so one reason list serves
    /// both.
    /// </summary>
    Task<ChannelResult> RejectAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string note, CancellationToken ct = default);
    /// <summary>
    /// These Mark methods line up with the DeliveryOrderStatus steps Preparing, Ready, OnTheWay,
    /// HandedToCourier and Delivered.
    /// </summary>
    Task<ChannelResult> MarkPreparingAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default);
    Task<ChannelResult> MarkReadyAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default);
    Task<ChannelResult> MarkOnTheWayAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default);
    Task<ChannelResult> MarkHandedToCourierAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default);
    Task<ChannelResult> MarkDeliveredAsync(ChannelStoreContext ctx, DeliveryOrder order, CancellationToken ct = default);
    Task<ChannelResult> CancelAsync(ChannelStoreContext ctx, DeliveryOrder order, RejectReason reason, string note, CancellationToken ct = default);

    Task<ChannelResult> PushMenuAsync(ChannelStoreContext ctx, MenuSnapshot menu, CancellationToken ct = default);
    Task<ChannelResult> SetItemAvailabilityAsync(ChannelStoreContext ctx, IReadOnlyList<ItemAvailabilityChange> changes, CancellationToken ct = default);
    Task<ChannelResult> SetStoreOpenAsync(ChannelStoreContext ctx, bool isOpen, TimeSpan? closeFor = null, CancellationToken ct = default);
}
