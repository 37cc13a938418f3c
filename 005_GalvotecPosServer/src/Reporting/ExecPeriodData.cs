using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Executive rapor dönemi özeti. Madde bazlı toplamlar KDV dahildir;
/// tahsilat kırılımı <see cref="Payments"/>'ta gösterilir.
/// </summary>
public sealed class ExecPeriodData
{
    /// <summary>
    /// Both bounds are kept as given; nothing here checks that From is not after To.
    /// </summary>
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }

    /// <summary>Saat dağılımı.</summary>
    public required IReadOnlyList<DayHourRow> DayHours { get; init; }

    /// <summary>Satıra göre kırılım (KDV-dahil tutar).</summary>
    public required IReadOnlyList<LineGroupRow> Lines { get; init; }

    /// <summary>Ödeme türüne göre kırılım.</summary>
    public required IReadOnlyList<PaymentGroupRow> Payments { get; init; }

    /// <summary>İptal (sipariş silme) kullanıcıya göre kırılımı.</summary>
    public required IReadOnlyList<VoidGroupRow> Voids { get; init; }

    /// <summary>İptal edilen sipariş sayısı.</summary>
    public required int CancelledOrders { get; init; }

    /// <summary>Aralıktaki ürün maliyetleri.</summary>
    public required IReadOnlyList<SaleCostRow> Costs { get; init; }

    /// <summary>Kategori filtresinde true — indirim görünümü hesap-level
    /// dağılımdan (<see cref="LineGroupRow.DiscountShare"/>) beslenir.</summary>
    public required bool CategoryFiltered { get; init; }

    /// <summary>
    /// Order and guest counts come only from DayHours, so the category filter does not narrow them.
    /// </summary>
    public int OrderCount => DayHours.Sum(d => d.Orders);
    public int GuestCount => DayHours.Sum(d => d.Guests);

    /// <summary>Toplam Net Satış (KDV dahil). Kategori filtresinde satırların
    /// etkin tutarlarının yuvarlatılmış toplamı.</summary>
    public decimal NetSales => CategoryFiltered
        ? MoneyMath.Round(Lines.Sum(l => l.Effective))
        : DayHours.Sum(d => d.Net);

    /// <summary>Brüt Satış — satırların KDV dahil toplamı (iskonto düşülmez).</summary>
    public decimal GrossSales => Lines.Sum(l => l.Gross);

    /// <summary>İkram toplamı — ikram satırlarının iskonto tutarlarından alınır.</summary>
    public decimal CompTotal => Lines.Where(l => l.Complimentary).Sum(l => l.Discount);

    /// <summary>Satış İndirimi — satır indirimi (ikram HARİÇ).</summary>
    public decimal LineDiscountTotal => Lines
        .Where(l => !l.Complimentary).Sum(l => l.Discount);

    /// <summary>
    /// With a category filter the order-level discount comes from each line's DiscountShare,
    /// rounded once after summing; otherwise it is the per-hour order discount totals, summed
    /// without rounding.
    /// </summary>
    public decimal OrderDiscountTotal => CategoryFiltered
        ? MoneyMath.Round(Lines.Sum(l => l.DiscountShare))
        : DayHours.Sum(d => d.OrderDiscount);

    /// <summary>
    /// Complimentary items are excluded here because LineDiscountTotal skips them; they are counted
    /// separately in CompTotal.
    /// </summary>
    public decimal DiscountTotal => LineDiscountTotal + OrderDiscountTotal;
    /// <summary>
    /// Void amounts are not part of NetSales or GrossSales; they only enter LossTotal.
    /// </summary>
    public decimal VoidTotal => Voids.Sum(v => v.Amount);
    public int VoidCount => Voids.Sum(v => v.Count);

    /// <summary>İkram/İptal/İndirim birleşik toplamı.</summary>
    public decimal LossTotal => CompTotal + VoidTotal + DiscountTotal;
}
