/*
 * Asks to open or close a delivery store, with an optional closure length from 1 to 1440 minutes.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Delivery;

public sealed record DeliveryStoreStatusRequest
{
    public bool IsOpen { get; init; } = true;

    [Range(1, 1440)]
    public int? CloseForMinutes { get; init; }
}
