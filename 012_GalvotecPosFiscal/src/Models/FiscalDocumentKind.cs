namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Arayüz belgesindeki enum değeri. OkcReceipt = 0 varsayılan değerdir.
/// </summary>
public enum FiscalDocumentKind
{
    /// <summary>
    /// The value 0 is the default, so a request that never sets a document kind is treated as an
    /// OKC receipt.
    /// </summary>
    OkcReceipt = 0,
    EArchiveInvoice = 1,
    EInvoice = 2
}
