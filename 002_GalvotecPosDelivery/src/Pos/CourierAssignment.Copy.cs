using Galvotec.Pos.Delivery.Model;

namespace Galvotec.Pos.Delivery.Pos
{
    /// <summary>
    /// Bir kuryeye atanmış paket. Toplanan para (COD) restoranla kuryenin KENDİ aralarında
    /// el değiştirir — sistem paraya dokunmaz, sadece defterine yazar.
    /// </summary>
    /// <remarks>
    /// Mutable sınıf: yaşam döngüsü boyunca nesneyi tutan board zaten eşzamanlı ve kilitli;
    /// her iterasyonda allocation yaratmak yersiz.
    /// </remarks>
    public sealed class CourierAssignment
    {
        public Guid OrderId { get; set; }
        /// <summary>
        /// Matched against Courier.Id when the board filters a courier's packages.
        /// </summary>
        public string CourierId { get; set; } = string.Empty;
        public string DisplayCode { get; set; } = string.Empty;
        public string? AddressSummary { get; set; }

        public DateTimeOffset AssignedAt { get; set; }
        public DateTimeOffset? DepartedAt { get; set; }
        public DateTimeOffset? DeliveredAt { get; set; }

        public PaymentKind PaymentKind { get; set; }

        /// <summary>Nakit toplanacaksa miktarı; değilse 0.</summary>
        public decimal CashToCollect { get; set; }

        /// <summary>POS ile karttan tahsilat yapılacaksa miktarı; değilse 0.</summary>
        public decimal CardToCollect { get; set; }

        /// <summary>Teslim edilmedi ve iptal de edilmedi → hâlâ kuryenin elinde.</summary>
        public bool IsOpen { get; set; }
    }
}
