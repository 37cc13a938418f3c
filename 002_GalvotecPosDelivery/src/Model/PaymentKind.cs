namespace Galvotec.Pos.Delivery.Model;

/// <summary>Teslimat siparişinin ödeme niteliği.</summary>
public enum PaymentKind
{
    /// <summary>Kanal üzerinden çevrimiçi ödendi.</summary>
    OnlinePaid = 1,
    /// <summary>
    /// These three are collected at the door, unlike OnlinePaid.
    /// </summary>
    CashOnDelivery = 2,
    CardOnDelivery = 3,
    MealVoucherOnDelivery = 4
}
