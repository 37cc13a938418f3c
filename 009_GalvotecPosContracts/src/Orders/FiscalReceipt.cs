namespace Galvotec.Pos.Contracts.Orders;
 
/// <summary>Sipariş panelinde, masa satırındaki fiş kimlikleri için çizilen fiş rozetleri.</summary>
public sealed record FiscalReceiptDto(Guid OrderId, Guid PaymentId, string? SaleKey, string DocumentNo,
                                     string? SaleNumber, decimal Amount, IReadOnlyList<PaymentType> PaymentTypes,
                                     bool IsCancelled, DateTimeOffset At);
 
/// <summary>Masa fiş rozetleri ödemelerden bulunur: aynı satış anahtarı = tek rozet.</summary>
public static class FiscalReceipts
{
    /// <summary>Fiş başına bir rozet.
    /// <para>Fiş numarası olan ödemeler satış anahtarına göre gruplanır; anahtar yoksa DocumentNo kullanılır.
    /// Tutar iptal edilmemiş ödemelerin toplamıdır; hepsi iptal edildiyse tüm ödemelerin toplamı ve iptal işareti.</para></summary>
    public static IReadOnlyList<FiscalReceiptDto> From(Guid orderId, IEnumerable<PaymentDto> payments,
                                                       string? orderSaleKey) =>
        payments.Where(p => !string.IsNullOrEmpty(p.FiscalReceiptNo)).ToList()
                // Grup anahtarı: ödemenin satış anahtarı, yoksa iptal edilmemiş ödemede siparişinki,
                // o da yoksa "#" + fiş numarası.
                .GroupBy(p => p.FiscalSaleKey is { } k ? k : orderSaleKey is { } s2 && !p.IsVoided ? s2 : "#" + p.FiscalReceiptNo)
                .Select(g =>
                {
                    var ordered = g.OrderBy(p => p.CreatedAt).ToList();
                    var active = ordered.Where(p => !p.IsVoided).ToList();
                    // When every payment in the group is voided, the badge shows the full voided
                    // total and is marked cancelled. For example, voided payments of 40 and 60
                    // give 100 with IsCancelled set.
                    var contributors = active.Count > 0 ? active : ordered;
                    // The earliest payment supplies the id, receipt number and time, and badges
                    // are sorted by that time.
                    return new FiscalReceiptDto(orderId, ordered[0].Id,
                        g.Key.StartsWith('#') ? null : g.Key, ordered[0].FiscalReceiptNo!,
                        ordered.Select(p => p.FiscalSaleNumber).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                        contributors.Sum(p => p.Amount),
                        contributors.Select(p => p.Type).Distinct().ToList(), active.Count == 0, ordered[0].CreatedAt);
                })
                .OrderBy(r => r.At)
                .ToList();
 
    /// <summary>İptal edilmemiş mali fiş sayısı: kısmi iadeli rozet yine de o fişi kesmiş durumda.</summary>
    public static int ValidCount(IReadOnlyList<FiscalReceiptDto>? receipts) => receipts?.Count(r => !r.IsCancelled) ?? 0;
}
