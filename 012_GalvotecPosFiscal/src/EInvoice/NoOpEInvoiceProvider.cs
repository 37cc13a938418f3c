/*
 * Answers every e-invoice call at once through Task.FromResult, with no I/O. Recipient queries
 * report Unknown for the given tax ID, while issue, status and cancel calls all return one shared
 * failure result. Other arguments and all cancellation tokens are ignored.
 */
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.EInvoice;

/// <summary>
/// Sentinel/no-op e-Fatura/e-Arşiv sağlayıcısı. Özel entegratör yapılandırılmadığında
/// kullanılır; alıcı sorgusu Unknown, diğer tüm işlemler NotConfigured sonucu döner.
/// </summary>
public sealed class NoOpEInvoiceProvider : IEInvoiceProvider
{
    /// <summary>
    /// One static instance is returned by every issue, status and cancel call. Its init-only
    /// properties cannot be changed after creation, so callers all see the same ErrorCode
    /// NotConfigured.
    /// </summary>
    private static readonly EInvoiceResult NotConfigured = new()
    {
        Success = false,
        Status = EInvoiceDocumentStatus.Failed,
        ErrorCode = "NotConfigured",
        Message = "e-Fatura/e-Arşiv sağlayıcısı (özel entegratör) yapılandırılmadı."
    };

    public string Name => "NoOp";
    public bool IsConfigured => false;

    /// <summary>
    /// Echoes the given taxId back unchanged, even if null or empty, with status Unknown and null
    /// for the two remaining values.
    /// </summary>
    public Task<EInvoiceRecipientQuery> QueryRecipientAsync(string taxId, CancellationToken ct = default)
        => Task.FromResult(new EInvoiceRecipientQuery(taxId, EInvoiceRecipientStatus.Unknown, null, null));

    public Task<EInvoiceResult> IssueAsync(EInvoiceRequest request, CancellationToken ct = default)
        => Task.FromResult(NotConfigured);

    public Task<EInvoiceResult> GetStatusAsync(string documentId, CancellationToken ct = default)
        => Task.FromResult(NotConfigured);

    public Task<EInvoiceResult> CancelAsync(string documentId, string reason, CancellationToken ct = default)
        => Task.FromResult(NotConfigured);
}
