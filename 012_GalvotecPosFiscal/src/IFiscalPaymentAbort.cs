namespace Galvotec.Pos.Fiscal;

/// <summary>Ödeme aşamasındaki bir satışı iptal etmeye çalışan sağlayıcı sözleşmesi.
/// Satış <paramref name="saleKey"/> ile belirtilir.</summary>
public interface IFiscalPaymentAbort
{
    /// <summary>
    /// Uses the same string sale key form as IFiscalSaleRegistry.GetSaleAsync.
    /// </summary>
    Task<FiscalAbortResult> AbortCurrentPaymentAsync(string saleKey, CancellationToken ct = default);
}
