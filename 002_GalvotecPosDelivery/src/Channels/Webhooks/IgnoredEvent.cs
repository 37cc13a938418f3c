using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>Tanınmayan / ilgilenmediğimiz bir webhook (örn. Yemeksepeti <c>reason_indexes</c>, yorum bildirimi).</summary>
public sealed record IgnoredEvent(DeliveryChannelKind Channel, string ChannelStoreId, string Description)
    : WebhookEvent(Channel, ChannelStoreId);
