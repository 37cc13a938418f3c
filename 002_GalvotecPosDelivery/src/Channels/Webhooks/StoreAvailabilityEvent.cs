using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>Kanal mağazanın paket servise açılıp açılmadığını bildirdi (<c>storeClosed</c>/<c>storeOpened</c>).</summary>
public sealed record StoreAvailabilityEvent(DeliveryChannelKind Channel, string ChannelStoreId, bool IsOpen, DateTimeOffset At)
    : WebhookEvent(Channel, ChannelStoreId);
