/*
 * Immutable record of one order's fiscal cancellation: identifiers, business date, amounts,
 * reason, who requested and approved it, receipt flags, source, and its list of reversals.
 */
namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record FiscalCancellationDto(
    Guid Id,
    Guid OrderId,
    int OrderNo,
    DateOnly BusinessDate,
    string? TableName,
    string SaleKey,
    string? DocumentNo,
    decimal Amount,
    decimal CashAmount,
    string? PaymentSummary,
    string Reason,
    string RequestedBy,
    string ApprovedBy,
    bool ReceiptProofMatched,
    bool WithoutReceipt,
    FiscalCancelSource Source,
    IReadOnlyList<FiscalCancelReversalDto> Reversals,
    string VerifiedStatus,
    DateTimeOffset At);
