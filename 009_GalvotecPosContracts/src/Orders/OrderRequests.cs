/*
 * Request records for order operations: opening an order with optional initial lines, adding lines
 * to an order, editing one line, and setting a status on several kitchen lines at once. Their
 * rules come only from the validation attributes. AddLineRequest is the element type of both
 * OpenOrderRequest.Lines and AddLinesRequest.Lines, so its rules apply in both places.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Orders;

// ── Request'ler ───────────────────────────────────────────────────────────

public sealed record KitchenBulkStatusRequest
{
    [NotEmptyGuid]
    public Guid OrderId { get; init; }

    [Required, CountRange(1, 100)]
    public List<Guid> LineIds { get; init; } = new();

    /// <summary>
    /// If Status is omitted it defaults to Ready.
    /// </summary>
    [EnumDataType(typeof(LineStatus))]
    public LineStatus Status { get; init; } = LineStatus.Ready;
}

public sealed record AddLineRequest
{
    [NotEmptyGuid]
    public Guid ProductId { get; init; }

    [NotEmptyGuid]
    public Guid? PortionId { get; init; }

    /// <summary>
    /// Quantity defaults to 1, and the 0.001 lower bound admits fractional amounts such as 0.5 but
    /// rejects 0.
    /// </summary>
    [Range(0.001, 9999)]
    public decimal Quantity { get; init; } = 1;

    [CountRange(0, 30)]
    public List<Guid>? ModifierIds { get; init; }

    [StringLength(200)]
    public string? Note { get; init; }

    /// <summary>
    /// Range passes null, so GuestNo is optional, but a value that is set must be 1–99.
    /// </summary>
    [Range(1, 99)]
    public int? GuestNo { get; init; }

    [Range(0.01, 1_000_000)]
    public decimal? OpenPrice { get; init; }

    public bool UseChannelPrice { get; init; }
}

public sealed record OpenOrderRequest
{
    [EnumDataType(typeof(OrderType))]
    public OrderType Type { get; init; } = OrderType.DineIn;

    [NotEmptyGuid]
    public Guid? TableId { get; init; }

    /// <summary>
    /// GuestCount defaults to 1, and 0 also passes validation.
    /// </summary>
    [Range(0, 99)]
    public int GuestCount { get; init; } = 1;

    [NotEmptyGuid]
    public Guid? CustomerId { get; init; }

    [NotEmptyGuid]
    public Guid? CustomerAddressId { get; init; }

    [StringLength(500)]
    public string? DeliveryAddress { get; init; }

    [StringLength(50)]
    public string? ChannelName { get; init; }

    [StringLength(100)]
    public string? ExternalReference { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }

    [CountRange(0, 100)]
    public List<AddLineRequest>? Lines { get; init; }

    public bool SendToKitchen { get; init; }

    [StringLength(100)]
    public string? IdempotencyKey { get; init; }

    public bool OverrideReservation { get; init; }

    [StringLength(30)]
    public string? CustomerLabelName { get; init; }
}

public sealed record AddLinesRequest
{
    /// <summary>
    /// Lines is non-nullable and starts empty, unlike the nullable OpenOrderRequest.Lines.
    /// </summary>
    [Required, CountRange(1, 100)]
    public List<AddLineRequest> Lines { get; init; } = new();

    public bool SendToKitchen { get; init; }

    [StringLength(100)]
    public string? IdempotencyKey { get; init; }
}

public sealed record UpdateLineRequest
{
    /// <summary>
    /// Each property is nullable and Range and StringLength pass null, so any subset may be sent.
    /// GuestNo may be 0 here, while AddLineRequest requires at least 1.
    /// </summary>
    [Range(0.001, 9999)]
    public decimal? Quantity { get; init; }

    [StringLength(200)]
    public string? Note { get; init; }

    [Range(0, 99)]
    public int? GuestNo { get; init; }
}
