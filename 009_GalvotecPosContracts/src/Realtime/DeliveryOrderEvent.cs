using Galvotec.Pos.Contracts.Delivery;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Paket servis kanalından gelen bir sipariş için terminallere itilen event.
/// Kanal, görünen kod, durum, kanal tutarı ve otomatik kabul bilgisini taşır.
/// </summary>
public sealed record DeliveryOrderEvent(
    Guid Id,
    Guid OrderId,
    int OrderNo,
    DeliveryChannel Channel,
    string DisplayCode,
    DeliveryOrderStatus Status,
    decimal ChannelTotal,
    bool AutoAccepted,
    DateTimeOffset? AcceptBy,
    string Source,
    DateTimeOffset At);
