using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Delivery;

/// <summary>
/// Teslimat siparişinin tam görünümü — kanal verisi, müşteri, kurye ve
/// yaşam döngüsü bilgileri tek yerde.
/// </summary>
public sealed record DeliveryOrderDto(
    Guid Id,
    Guid OrderId,
    int OrderNo,
    Guid RelayOrderId,
    DeliveryChannel Channel,
    string? ChannelOrderId,
    string? DisplayCode,
    DeliveryOrderStatus Status,
    DeliveryFulfillment Fulfillment,
    DeliveryPaymentKind PaymentKind,
    decimal ChannelTotal,
    decimal CollectOnDelivery,
    decimal OrderTotal,
    decimal OrderBalance,
    OrderStatus OrderStatus,
    string? CustomerName,
    string? ContactPhone,
    string? DeliveryAddress,
    string? Note,
    string? CourierName,
    int? PreparationMinutes,
    bool AutoAccepted,
    bool IsTest,
    bool IsScheduled,
    DateTimeOffset? ScheduledFor,
    string? UnmappedItems,
    DateTimeOffset PlacedAt,
    DateTimeOffset ReceivedAt,
    DateTimeOffset? AcceptBy,
    DateTimeOffset? EstimatedDeliveryAt,
    DateTimeOffset UpdatedAt,
    // Siparişin geçebileceği sonraki durumlar.
    IReadOnlyList<DeliveryOrderStatus> NextStatuses,
    // Son durum değişikliğinin nedeni.
    string? StatusNote,
    // Son relay hatası.
    string? LastRelayError,
    // Pazaryerine verilecek red yerelde işlendi, relay henüz götüremedi.
    bool RelayRejectionPending = false,
    DeliveryOrderStatus? RelayRejectedStatus = null,
    DateTimeOffset? RelayRejectedAt = null,
    Guid? CourierId = null);
