using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Server.Integration.Fiscal;

/// <summary>
/// The POS domain's view of the fiscal device (implemented by <see cref="FiscalGateway"/>):
/// receipts, reports, cancels and returns, open-receipt recovery and status. Device errors come
/// back as outcomes carrying a code, not as exceptions.
/// </summary>
public interface IFiscalGateway
{
    string Vendor { get; }
    string DeviceId { get; }
    bool IsSimulator { get; }
    bool SupportsSaleRegistry { get; }
    bool DeviceIssuesEDocuments { get; }
    int CancelExpectedMaxSeconds { get; }
    bool SupportsPartialReturn { get; }
    bool SupportsBankEndOfDay { get; }
    bool SplitPartsAsSeparateReceipts { get; }
    string? UnreachableHint { get; }

    Task<FiscalAbortResult> AbortCurrentPaymentAsync(string saleKey, CancellationToken ct);
    Task<FiscalSaleInfo> GetSaleAsync(string saleKey, CancellationToken ct);
    Task<FiscalSaleInfo> ResumeSuspendedSaleAsync(Order order, CancellationToken ct);
    Task<FiscalPartialReturnResult> PartialReturnAsync(FiscalPartialReturnRequest request, CancellationToken ct);
    Task<FiscalCancelResult> CancelSaleAsync(FiscalCancelRequest request, CancellationToken ct);
    Task<FiscalReceiptOutcome> PrintReceiptAsync(Order order, CancellationToken ct);
    bool IsValidTaxId(string taxId);
    Task<OpenReceiptResult> ResolveOpenReceiptAsync(bool complete, string? note, CancellationToken ct);
    Task<FiscalReportOutcome> PrintXReportAsync(CancellationToken ct);
    Task<FiscalReportOutcome> PrintZReportAsync(CancellationToken ct);
    Task<FiscalReportOutcome> PrintZReportAsync(FiscalZBaseline? lastKnownZ, CancellationToken ct);
    Task<(bool Success, string? Message)> BankEndOfDayAsync(CancellationToken ct);
    Task<FiscalStatusDto> GetStatusAsync(CancellationToken ct);
    Task<bool> IsReachableAsync(TimeSpan budget, CancellationToken ct);
}
