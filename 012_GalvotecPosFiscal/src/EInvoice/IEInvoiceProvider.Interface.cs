/*
 * Defines the contract for an electronic-invoice provider: callers check whether a tax ID is an
 * e-invoice recipient, issue a document, then query or cancel it by a document ID string.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.EInvoice;

/// <summary>
/// Unknown is zero, so a default-initialized value reads as Unknown.
/// </summary>
public enum EInvoiceRecipientStatus
{
    Unknown = 0,
    EInvoiceUser = 1,
    NotEInvoiceUser = 2
}

public enum EInvoiceDocumentStatus
{
    Unknown = 0,
    Queued = 1,
    Sent = 2,
    Accepted = 3,
    Rejected = 4,
    Cancelled = 5,
    Failed = 6
}

public interface IEInvoiceProvider
{
    string Name { get; }
    bool IsConfigured { get; }

    Task<EInvoiceRecipientQuery> QueryRecipientAsync(string taxId, CancellationToken ct = default);
    Task<EInvoiceResult> IssueAsync(EInvoiceRequest request, CancellationToken ct = default);
    Task<EInvoiceResult> GetStatusAsync(string documentId, CancellationToken ct = default);
    Task<EInvoiceResult> CancelAsync(string documentId, string reason, CancellationToken ct = default);
}
