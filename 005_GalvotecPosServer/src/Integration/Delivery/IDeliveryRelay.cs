/*
 * Contract for the relay that pushes order status, menu snapshots, store open state and item
 * availability to delivery channels. It also exposes its connection state, whether it is running,
 * and how many messages wait in its outbox.
 */
using Galvotec.Pos.Delivery.Menu;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Relay;

namespace Galvotec.Pos.Server.Integration.Delivery;

public interface IDeliveryRelay
{
    RelayConnectionState State { get; }

    bool IsRunning { get; }

    int PendingOutbox { get; }

    Task<RelayStatusResult> SendStatusAsync(RelayStatusUpdate update, CancellationToken ct);

    Task<RelayOperationResult> SyncMenuAsync(MenuSnapshot menu, CancellationToken ct);

    Task<RelayOperationResult> SetStoreStatusAsync(bool isOpen, int? closeForMinutes, CancellationToken ct);

    Task<RelayOperationResult> SetItemAvailabilityAsync(IReadOnlyList<ItemAvailabilityChange> changes, IReadOnlyList<DeliveryChannelKind> channels, CancellationToken ct);

    event Action Connected;

    /// <summary>
    /// The handler returns a Task, so subscribers can do asynchronous work for each failure
    /// envelope.
    /// </summary>
    event Func<RelayItemAvailabilityFailedEnvelope, Task> ItemAvailabilityFailed;
}
