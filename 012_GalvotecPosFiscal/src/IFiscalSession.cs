/*
 * Declares the operations of one open cash-register session: cashier login, building a receipt
 * step by step or voiding it, and printing reports. Each operation reports its outcome as a
 * FiscalResult, and the session is released through asynchronous disposal.
 */
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal;

/// <summary>Bir yazarkasa oturumu.</summary>
public interface IFiscalSession : IAsyncDisposable
{
    Task<FiscalResult> CashierLoginAsync(string cashierId, string? pin = null, CancellationToken ct = default);

    /// <summary>
    /// The receipt methods are declared in the order begin, add lines, apply discount, subtotal,
    /// add payments, close with optional footer lines. VoidReceiptAsync takes a reason for
    /// abandoning the receipt.
    /// </summary>
    Task<FiscalResult> BeginReceiptAsync(FiscalReceiptHeader? header = null, CancellationToken ct = default);
    Task<FiscalResult> AddLineAsync(FiscalLine line, CancellationToken ct = default);
    Task<FiscalResult> ApplyDiscountAsync(FiscalAdjustment discount, CancellationToken ct = default);
    Task<FiscalResult> SubtotalAsync(CancellationToken ct = default);
    Task<FiscalResult> AddPaymentAsync(FiscalPayment payment, CancellationToken ct = default);
    Task<FiscalResult> CloseReceiptAsync(IReadOnlyList<string>? footerLines = null, CancellationToken ct = default);
    Task<FiscalResult> VoidReceiptAsync(string reason, CancellationToken ct = default);

    /// <summary>
    /// These match the report methods on IFiscalDevice but are issued within this session.
    /// </summary>
    Task<FiscalResult> PrintXReportAsync(CancellationToken ct = default);
    Task<FiscalResult> PrintZReportAsync(CancellationToken ct = default);
    Task<FiscalResult> PrintInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct = default);
}
