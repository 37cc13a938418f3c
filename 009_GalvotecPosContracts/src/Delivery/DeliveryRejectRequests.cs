/*
 * Defines request bodies for rejecting a delivery order and assigning a courier, plus two courier
 * views: a summary with an optional masked phone and a detail with the full phone and an active
 * order count.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record RejectDeliveryOrderRequest
{
    /// <summary>
    /// Reason falls back to TooBusy when omitted.
    /// </summary>
    [EnumDataType(typeof(DeliveryRejectReason))]
    public DeliveryRejectReason Reason { get; init; } = DeliveryRejectReason.TooBusy;

    [StringLength(200)]
    public string? Note { get; init; }
}

public sealed record AssignCourierRequest
{
    [Required]
    [StringLength(60, MinimumLength = 1)]
    public string CourierName { get; init; } = string.Empty;

    /// <summary>
    /// CourierName is still required when CourierId is supplied.
    /// </summary>
    public Guid? CourierId { get; init; }
}

public sealed record DeliveryCourierDto(
    string Name,
    bool IsActive,
    Guid? Id = null,
    string? PhoneMasked = null,
    CourierVehicleType VehicleType = CourierVehicleType.Motorcycle,
    DateTimeOffset? UpdatedAt = null);

public sealed record DeliveryCourierDetailDto(
    Guid Id,
    string Name,
    string Phone,
    CourierVehicleType VehicleType,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    int ActiveOrderCount);
