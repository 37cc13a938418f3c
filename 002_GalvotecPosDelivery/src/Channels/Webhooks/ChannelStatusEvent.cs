using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Channels.Webhooks;

/// <summary>Siparişin kanal-denetimli durumu değişti (onay/ret/hazır/teslim/iptal).</summary>
/// <param name="ChannelOrderId">POS'un ürettiği sipariş numarası — Trendyol'da <c>orderNumber</c>.</param>
/// <param name="OrderRefIsInternalId">
/// <c>true</c> ise <see cref="ChannelOrderId"/> kanalın tarafından atanan ID'si (örn. Getir'in <c>id</c>);
/// <c>false</c> ise POS'un orijinal sipariş ref'i (örn. <c>orderNumber</c>). Getir haricindeki kanallar
/// varsayılan <c>false</c> bırakır.
/// </param>
public sealed record ChannelStatusEvent(
    DeliveryChannelKind Channel,
    string ChannelStoreId,
    string ChannelOrderId,
    DeliveryOrderStatus Status,
    string? Message,
    bool OrderRefIsInternalId = false) : WebhookEvent(Channel, ChannelStoreId);
