using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos;

/// <summary>
/// Sipariş atama kaydı — hangi kurye, hangi sipariş, ne zaman
/// </summary>
public sealed class CourierAssignment {
    public Guid OrderId { get; set; }
    public string CourierId { get; set; } = string.Empty;
    public string? DisplayCode { get; set; } // UI için sipariş kodu (M-0042)
    public string? AddressSummary { get; set; }
    public DateTimeOffset AssignedAt { get; set; }
    public DateTimeOffset? DepartedAt { get; set; } // yola çıktı
    public DateTimeOffset? DeliveredAt { get; set; } // teslim

    // Kuryenin kapıda tahsil edeceği tutar: nakit ve kart ayrı
    public decimal CashToCollect { get; set; }
    public decimal CardToCollect { get; set; }
    public PaymentKind PaymentKind { get; set; }

    /// <summary>
    /// An assignment stays open until DeliveredAt is set, whether or not DepartedAt has a value.
    /// </summary>
    public bool IsOpen => !DeliveredAt.HasValue;
}
