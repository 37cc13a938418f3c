namespace Galvotec.Pos.Delivery.Pos;

/// <summary>
/// Kurye kimlik bilgisi — kim, hangi durumda, en çok kaç siparişi birlikte taşıyabilir.
/// Bir kurye bir anda birden fazla sipariş taşıyabilir
/// </summary>
public sealed class Courier {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? PhoneMasked { get; set; } // UI: *** 12 34
    public CourierStatus Status { get; set; } = CourierStatus.OffShift;
    /// <summary>
    /// Only a default value; no code here enforces this limit when orders are assigned.
    /// </summary>
    public int MaxConcurrentOrders { get; set; } = 3; // bu kuryeye eş zamanlı sipariş limiti
}
