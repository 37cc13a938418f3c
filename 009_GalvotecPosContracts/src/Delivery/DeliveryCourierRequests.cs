/*
 * Validated courier request bodies: a minimal name-and-active form, and a fuller form that adds
 * phone text and vehicle type.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record DeliveryCourierRequest
{
    /// <summary>
    /// An omitted name stays empty and fails Required, so every request must send a name.
    /// </summary>
    [Required]
    [StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    public bool IsActive { get; init; } = true;
}

public sealed record CourierRequest
{
    [Required]
    [StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 배달 전화 연락처 텍스트. 숫자·공백·+·괄호·하이픈만 허용, 최대 20자.
    /// </summary>
    [StringLength(20)]
    [RegularExpression(@"^[0-9 +()\-]*$")]
    public string? Phone { get; init; }

    /// <summary>
    /// EnumDataType rejects numeric values that match no defined CourierVehicleType member.
    /// </summary>
    [EnumDataType(typeof(CourierVehicleType))]
    public CourierVehicleType VehicleType { get; init; } = CourierVehicleType.Motorcycle;

    public bool IsActive { get; init; } = true;
}
