using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Request for voiding an order line.
/// If Quantity is null, voids the entire line.
/// If Quantity is specified, voids partial quantity (remaining stays active).
/// </summary>
public sealed record VoidLineRequest
{
    /// <summary>
    /// Quantity to void. Null = void entire line.
    /// Must be > 0 if specified.
    /// </summary>
    [Range(0.001, 9999)]
    public decimal? Quantity { get; init; }

    /// <summary>
    /// Reason is optional; only its length is limited.
    /// </summary>
    [StringLength(200)]
    public string? Reason { get; init; }
}

/// <summary>
/// Request for applying a discount to an order line.
/// </summary>
public sealed record DiscountRequest
{
    /// <summary>
    /// A non-nullable enum defaults to its zero member when omitted, and EnumDataType rejects
    /// numbers outside the defined members.
    /// </summary>
    [EnumDataType(typeof(DiscountKind))]
    public DiscountKind Kind { get; init; }

    /// <summary>
    /// Value is non-nullable, so an omitted Value arrives as 0 and fails this range. The upper
    /// bound is the same whatever Kind is.
    /// </summary>
    [Range(0.01, 1_000_000)]
    public decimal Value { get; init; }

    [StringLength(200)]
    public string? Reason { get; init; }
}

/// <summary>
/// Request for comping (free) an order line with reason.
/// </summary>
public sealed record CompRequest
{
    [StringLength(200)]
    public string? Reason { get; init; }
}

/// <summary>
/// Request for setting service charge on an order.
/// </summary>
public sealed record ServiceChargeRequest
{
    /// <summary>
    /// Service charge percentage (0-100). 0 = no charge.
    /// </summary>
    [Range(0, 100)]
    public decimal? Percent { get; init; }
}

/// <summary>
/// Request for updating kitchen line status.
/// </summary>
public sealed record KitchenStatusRequest
{
    /// <summary>
    /// Omitting Status leaves the initializer's Ready rather than the enum's zero member.
    /// </summary>
    [EnumDataType(typeof(LineStatus))]
    public LineStatus Status { get; init; } = LineStatus.Ready;
}

/// <summary>
/// Request for updating order info (guest count, notes).
/// </summary>
public sealed record UpdateOrderInfoRequest
{
    /// <summary>
    /// Zero is allowed here, unlike Quantity; null means the field was not sent.
    /// </summary>
    [Range(0, 99)]
    public int? GuestCount { get; init; }

    [StringLength(500)]
    public string? Note { get; init; }
}

/// <summary>
/// Request for linking an existing registered customer to a live order.
/// </summary>
public sealed record SetCustomerRequest
{
    /// <summary>
    /// These ids are nullable, so null skips the check; only an explicit all-zero id is rejected.
    /// </summary>
    [NotEmptyGuid]
    public Guid? CustomerId { get; init; }

    [NotEmptyGuid]
    public Guid? CustomerAddressId { get; init; }

    [StringLength(500)]
    public string? DeliveryAddress { get; init; }
}

/// <summary>
/// Request for changing the waiter of a live order.
/// </summary>
public sealed record ChangeWaiterRequest
{
    /// <summary>
    /// Waiter and target ids are non-nullable, so an omitted field binds to Guid.Empty;
    /// NotEmptyGuid is what turns that into a validation error.
    /// </summary>
    [NotEmptyGuid]
    public Guid WaiterUserId { get; init; }
}

/// <summary>
/// Request for moving a live order from one table to another.
/// </summary>
public sealed record MoveOrderRequest
{
    [NotEmptyGuid]
    public Guid TargetTableId { get; init; }

    /// <summary>
    /// When true, bypasses an active reservation check on the target table. Default false.
    /// </summary>
    public bool OverrideReservation { get; init; }
}

/// <summary>
/// Request for merging a source order into this order.
/// </summary>
public sealed record MergeOrderRequest
{
    /// <summary>
    /// Rejects an omitted or all-zero source id.
    /// </summary>
    [NotEmptyGuid]
    public Guid SourceOrderId { get; init; }
}

/// <summary>
/// Request for splitting selected lines (or quantities) into a new or existing order.
/// </summary>
public sealed record SplitToOrderRequest
{
    /// <summary>
    /// Lines (and portions/quantities) to move. Must not be empty.
    /// </summary>
    [Required]
    [CountRange(1, 100)]
    public List<LineSelectionDto> Lines { get; init; } = [];

    /// <summary>
    /// When set, moves lines into an existing order.
    /// </summary>
    [NotEmptyGuid]
    public Guid? TargetOrderId { get; init; }

    /// <summary>
    /// When set, creates a new order at this table and moves lines into it.
    /// </summary>
    [NotEmptyGuid]
    public Guid? TargetTableId { get; init; }
}
