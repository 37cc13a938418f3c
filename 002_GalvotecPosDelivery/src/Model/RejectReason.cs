/*
 * Explicit numbers keep stored values stable; Other sits at 99, leaving room after 9.
 */
namespace Galvotec.Pos.Delivery.Model;

/// <summary>
/// Sipariş reddi/iptal gerekçesi.
/// </summary>
public enum RejectReason
{
    TooBusy = 1,
    ItemUnavailable = 2,
    Closed = 3,
    OutsideDeliveryArea = 4,
    NoCourier = 5,
    TechnicalProblem = 6,
    MenuMismatch = 7,
    FraudSuspected = 8,
    CustomerRequest = 9,
    Other = 99
}
