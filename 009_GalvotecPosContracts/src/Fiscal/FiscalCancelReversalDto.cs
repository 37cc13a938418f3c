/*
 * Immutable record of one reversal's kind, amount, completion state and optional card details.
 */
namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record FiscalCancelReversalDto(
    FiscalCancelReversalKind Kind,
    decimal Amount,
    bool Completed,
    string? MaskedPan,
    string? BankName);
