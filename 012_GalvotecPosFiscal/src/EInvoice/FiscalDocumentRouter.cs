using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.EInvoice;

/// <summary>
/// Routing thresholds; a null InvoiceRequiredAbove disables the above-limit warning.
/// </summary>
public sealed class FiscalRoutingOptions
{
    /// <summary>
    /// Compared with a strict greater-than: a total equal to the limit raises no warning.
    /// </summary>
    public decimal? InvoiceRequiredAbove { get; set; }
}

/// <summary>
/// What the router recommends for a sale. Purely advisory — the calling app
/// executes the choice.
/// </summary>
public sealed record FiscalRoutingDecision(
    FiscalDocumentKind Kind,
    InfoReceiptKind? InfoReceiptKind,
    IReadOnlyList<string> Warnings,
    string? Error = null)
{
    /// <summary>
    /// When non-null the sale cannot be routed until the problem in the message
    /// is resolved (e.g. an invalid tax-ID).
    /// </summary>
    public bool IsError => Error is not null;
}

/// <summary>
/// Pure decision: given a customer (or none) and a sale total, which document
/// kind should be issued — plain OKC receipt for a sale without customer, a
/// taxpayer e-invoice when the buyer is registered, or an e-Arşiv invoice
/// otherwise.
/// </summary>
public sealed class FiscalDocumentRouter
{
    private readonly IEInvoiceProvider _provider;
    private readonly FiscalRoutingOptions _options;

    public FiscalDocumentRouter(IEInvoiceProvider provider, FiscalRoutingOptions? options = null)
    {
        _provider = provider;
        _options = options ?? new FiscalRoutingOptions();
    }

    /// <summary>
    /// deviceIssuesDocument is checked only after the tax ID is validated, so an invalid ID still
    /// yields an error even when the device would issue the document.
    /// </summary>
    public async Task<FiscalRoutingDecision> DecideAsync(FiscalCustomer? customer, decimal total,
                                                         CancellationToken ct = default,
                                                         bool deviceIssuesDocument = false)
    {
        var warnings = new List<string>();

        if (customer is null || string.IsNullOrWhiteSpace(customer.TaxId))
        {
            // A sale with no usable tax ID stays an OKC receipt even above the limit; the limit
            // only adds a warning.
            if (_options.InvoiceRequiredAbove is { } thr && total > thr)
                warnings.Add($"Tutar fatura düzenleme sınırını ({thr:0.00}) aşıyor; müşteri bilgisi alınıp fatura kesilmeli.");
            return new FiscalRoutingDecision(FiscalDocumentKind.OkcReceipt, null, warnings);
        }

        // An invalid tax ID returns OkcReceipt together with Error; callers must check IsError
        // before using Kind.
        if (!TaxIdValidator.IsValid(customer.TaxId))
            return new FiscalRoutingDecision(FiscalDocumentKind.OkcReceipt, null, warnings, "Müşteri VKN/TCKN geçersiz.");

        // The device issues the document itself, regardless of the buyer's
        // e-Invoice registration.
        if (deviceIssuesDocument)
            return new FiscalRoutingDecision(FiscalDocumentKind.OkcReceipt, null, warnings);

        // Without a configured provider no recipient query is made, so a registered buyer still
        // gets an OKC receipt.
        if (!_provider.IsConfigured)
        {
            warnings.Add("e-Belge sağlayıcısı yapılandırılmadı; satış ÖKC fişiyle kaydedilecek.");
            return new FiscalRoutingDecision(FiscalDocumentKind.OkcReceipt, null, warnings);
        }

        var query = await _provider.QueryRecipientAsync(customer.TaxId, ct).ConfigureAwait(false);
        // Any status other than the two known ones, such as an unanswered query, falls back to
        // e-Arşiv with a warning; the warning list is copied, not mutated.
        return query.Status switch
        {
            EInvoiceRecipientStatus.EInvoiceUser =>
                new FiscalRoutingDecision(FiscalDocumentKind.EInvoice, InfoReceiptKind.EInvoice, warnings),
            EInvoiceRecipientStatus.NotEInvoiceUser =>
                new FiscalRoutingDecision(FiscalDocumentKind.EArchiveInvoice, InfoReceiptKind.EArchiveInvoice, warnings),
            _ => new FiscalRoutingDecision(FiscalDocumentKind.EArchiveInvoice, InfoReceiptKind.EArchiveInvoice,
                    [.. warnings, "Mükellef sorgusu yanıt vermedi; e-Arşiv olarak kesilecek."]),
        };
    }
}
