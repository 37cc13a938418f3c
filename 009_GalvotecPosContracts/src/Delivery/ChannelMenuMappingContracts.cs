/*
 * Describes how a delivery channel's menu item, optionally tied to one channel store, maps to a
 * local product, portion or modifier. Clients send these mappings in batches as
 * UpsertChannelMenuMappingsRequest, and ChannelMenuMappingDto returns each one with its id,
 * product name and modifier name.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record ChannelMenuMappingDto(
    Guid Id,
    DeliveryChannel Channel,
    string? ChannelStoreId,
    string ChannelItemId,
    ChannelMappingKind Kind,
    Guid? ProductId,
    string? ProductName,
    Guid? PortionId,
    Guid? ModifierId,
    string? ModifierName,
    string? Note);

public sealed record ChannelMenuMappingRequest
{
    /// <summary>
    /// When omitted, the channel defaults to Yemeksepeti; EnumDataType rejects any number that
    /// matches no DeliveryChannel member.
    /// </summary>
    [EnumDataType(typeof(DeliveryChannel))]
    public DeliveryChannel Channel { get; init; } = DeliveryChannel.Yemeksepeti;

    [StringLength(100)]
    public string? ChannelStoreId { get; init; }

    /// <summary>
    /// Required fails on null and, by default, on empty or whitespace text, so the empty default
    /// fails unless a value is sent.
    /// </summary>
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string ChannelItemId { get; init; } = string.Empty;

    [EnumDataType(typeof(ChannelMappingKind))]
    public ChannelMappingKind Kind { get; init; } = ChannelMappingKind.Product;

    [NotEmptyGuid]
    public Guid? ProductId { get; init; }

    [NotEmptyGuid]
    public Guid? PortionId { get; init; }

    [NotEmptyGuid]
    public Guid? ModifierId { get; init; }

    [StringLength(200)]
    public string? Note { get; init; }
}

public sealed record UpsertChannelMenuMappingsRequest
{
    [Required]
    [CountRange(1, 500)]
    public List<ChannelMenuMappingRequest> Items { get; init; } = [];
}
