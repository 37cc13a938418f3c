using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Realtime;

/// <summary>
/// Floor değişikliği bildirimi.
/// </summary>
public sealed record FloorChangedEvent(
    string Target,
    string ChangeKind,
    Guid? Id,
    DateTimeOffset At,
    Guid? ByDeviceId = null);

/// <summary>
/// Müşteri değişikliği bildirimi.
/// </summary>
public sealed record CustomerChangedEvent(
    Guid CustomerId,
    string ChangeKind,
    DateTimeOffset At,
    Guid? ByDeviceId = null);

/// <summary>
/// Kasa oturumu değişiklik bildirimi.
/// </summary>
public sealed record CashSessionChangedEvent(
    Guid SessionId,
    string ChangeKind,
    DateTimeOffset At,
    Guid? ByDeviceId = null);

/// <summary>
/// Tek bir ürün için sold-out durum değişimi.
/// </summary>
public sealed record ProductAvailabilityChange(
    Guid ProductId,
    bool SoldOut,
    DateTimeOffset? SoldOutAt,
    string? SoldOutBy,
    Galvotec.Pos.Contracts.Menu.ProductSoldOutSource? SoldOutSource,
    DateTimeOffset ChangedAt);

/// <summary>
/// Birden fazla ürünün sold-out durum değişimi: tek event'te N satır.
/// </summary>
public sealed record ProductAvailabilityChangedEvent(
    IReadOnlyList<ProductAvailabilityChange> Items,
    string? Reason,
    DateTimeOffset At);

/// <summary>
/// Bir ürünün kanal-bazlı satış durumunu bildirir.
/// </summary>
public sealed record ProductChannelAvailabilityChangedEvent(
    Guid ProductId,
    IReadOnlyList<Galvotec.Pos.Contracts.Menu.ChannelAvailabilityStatusDto> Channels,
    DateTimeOffset At);
