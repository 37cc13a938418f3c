namespace Galvotec.Pos.Delivery.Model;

/// <summary>
/// Sipariş yaşam döngüsü.
/// </summary>
public enum DeliveryOrderStatus
{
    /// <summary>Kanaldan geldi, henüz restoran kabul etmedi.</summary>
    Received = 0,
    /// <summary>Kabul edildi.</summary>
    Accepted = 1,
    /// <summary>Hazırlanıyor.</summary>
    Preparing = 2,
    /// <summary>Hazır; kuryeye teslim/alınma bekleniyor.</summary>
    Ready = 3,
    /// <summary>
    /// Received is 0, so an unset status reads as Received.
    /// </summary>
    OnTheWay = 4,
    HandedToCourier = 5,
    Delivered = 6,
    Rejected = 7,
    Cancelled = 8
}
