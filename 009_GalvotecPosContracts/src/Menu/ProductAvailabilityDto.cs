/*
 * Immutable positional records describing product sold-out state, both singly and as an overview
 * list whose items nest per-channel status entries.
 */
namespace Galvotec.Pos.Contracts.Menu;

public sealed record ProductAvailabilityDto(
    Guid ProductId,
    bool SoldOut,
    DateTimeOffset? SoldOutAt,
    string? SoldOutBy,
    ProductSoldOutSource? SoldOutSource,
    DateTimeOffset ChangedAt,
    bool Changed);

/// <summary>
/// State is a plain string rather than an enum, and Error and At may be null.
/// </summary>
public sealed record ChannelAvailabilityStatusDto(
    Galvotec.Pos.Contracts.Delivery.DeliveryChannel Channel,
    string State,
    string? Error,
    DateTimeOffset? At);

/// <summary>
/// Unlike ProductAvailabilityDto, ChangedAt is nullable here, and each item also carries a name and
/// a channel list.
/// </summary>
public sealed record ProductAvailabilityItemDto(
    Guid ProductId,
    string Name,
    bool SoldOut,
    DateTimeOffset? SoldOutAt,
    string? SoldOutBy,
    ProductSoldOutSource? SoldOutSource,
    DateTimeOffset? ChangedAt,
    IReadOnlyList<ChannelAvailabilityStatusDto> Channels);

public sealed record ProductAvailabilityOverviewDto(
    DateTimeOffset At,
    DateOnly BusinessDate,
    bool AutoReopenAtDayStart,
    string RelayState,
    IReadOnlyList<ProductAvailabilityItemDto> Items);
