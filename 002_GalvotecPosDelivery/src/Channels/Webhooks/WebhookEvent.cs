using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>
/// Kanal gelen bildirimlerinin normalize edilmiş hâli.
/// </summary>
public abstract partial record WebhookEvent(DeliveryChannelKind Channel, string ChannelStoreId);

/// <summary>Yeni sipariş.</summary>
public sealed record NewOrderEvent(DeliveryOrder Order) : WebhookEvent(Order.Channel, Order.ChannelStoreId);

/// <summary>İptal.</summary>
public sealed record OrderCancelledEvent(
    DeliveryChannelKind Channel, string ChannelStoreId, string ChannelOrderId, string? Reason) : WebhookEvent(Channel, ChannelStoreId);
