namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Fiskal cihazdan okunan X / Z raporu.
/// </summary>
/// <param name="IsZReport">true ise Z, değilse X raporu.</param>
/// <param name="ZNo">Hafızadaki Z rapor numarası.</param>
/// <param name="DocumentNo">Fiş / belge numarası.</param>
/// <param name="EkuNo">EKU seri no.</param>
/// <param name="ReceiptCount">Fiş sayısı (adet).</param>
/// <param name="VoidCount">İptal fiş sayısı (adet).</param>
/// <param name="VoidTotal">İptal toplamı.</param>
/// <param name="Total">Toplam.</param>
/// <param name="VatTotal">KDV toplamı.</param>
/// <param name="DiscountTotal">İndirim toplamı.</param>
/// <param name="VatBreakdown">Kolon 1 (KDV oranı bazlı satırlar).</param>
/// <param name="Payments">Kolon 2 (ödeme bazlı satırlar).</param>
/// <param name="Timestamp">Sorgu zamanı.</param>
public sealed record FiscalReportDto(
    bool IsZReport,
    int ZNo,
    string DocumentNo,
    string EkuNo,
    int ReceiptCount,
    int VoidCount,
    decimal VoidTotal,
    decimal Total,
    decimal VatTotal,
    decimal DiscountTotal,
    IReadOnlyList<FiscalVatTotalDto> VatBreakdown,
    IReadOnlyList<FiscalPaymentTotalDto> Payments,
    DateTimeOffset Timestamp);

/// <summary>
/// Kolon 1 (KDV oranı bazlı) satır.
/// </summary>
/// <param name="Rate">KDV oranı (%).</param>
/// <param name="DepartmentNo">Fiskal departman no (opsiyonel).</param>
/// <param name="GrossAmount">o KDV oranından alınan toplam tutar (dahil).</param>
/// <param name="VatAmount">o KDV hesaplanan miktar.</param>
public sealed record FiscalVatTotalDto(
    decimal Rate,
    int? DepartmentNo,
    decimal GrossAmount,
    decimal VatAmount);

/// <summary>
/// Kolon 2 (Ödeme bazlı) satır.
/// </summary>
/// <param name="Type">Ödeme tipi kodu.</param>
/// <param name="Label">Cihaz tarafı ham etiket.</param>
/// <param name="Amount">Tutar.</param>
public sealed record FiscalPaymentTotalDto(
    string Type,
    string Label,
    decimal Amount);
