/*
 * Holds the relay hub path, the token endpoint and the method names used in each direction. Both
 * ends must use identical strings, and most values come from nameof, so renaming such a constant
 * also changes the name sent on the wire.
 */
namespace Galvotec.Pos.Delivery.Relay;

public static class RelayHubContract
{
    public const string Path = "/hubs/relay";
    public const string TokenPath = "/api/relay/token";

    // Sunucudan POS'a
    public const string OrderReceived = "OrderReceived";
    public const string OrderCancelled = "OrderCancelled";
    public const string ChannelStatusChanged = nameof(ChannelStatusChanged);
    public const string StoreAvailabilityChanged = nameof(StoreAvailabilityChanged);
    public const string ItemAvailabilityFailed = nameof(ItemAvailabilityFailed);

    // POS'tan sunucuya
    public const string AckOrder = nameof(AckOrder);
    public const string UpdateStatus = nameof(UpdateStatus);
    public const string SyncMenu = nameof(SyncMenu);
    public const string SetItemAvailability = nameof(SetItemAvailability);
    public const string SetStoreStatus = nameof(SetStoreStatus);
    public const string Heartbeat = nameof(Heartbeat);
}
