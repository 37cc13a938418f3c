namespace Galvotec.Pos.Printing.Templates;

/// <summary>Paket fişinde basılan ödeme durumu.</summary>
public enum DeliveryPaymentStatus
{
    Pending,
    Paid,
    PaidOnline,
    Collected,
    Unpaid,
    OnDelivery,
    CashOnDelivery,
    CardOnDelivery,
    Voucher,
}
