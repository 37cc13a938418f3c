/*
 * Four states for a restaurant's own courier, numbered from one.
 */
namespace Galvotec.Pos.Delivery.Pos;

/// <summary>Restoran kuryesinin durumu.</summary>
public enum CourierStatus
{
    Available = 1,
    OnDelivery = 2,
    Returning = 3,
    OffShift = 4
}
