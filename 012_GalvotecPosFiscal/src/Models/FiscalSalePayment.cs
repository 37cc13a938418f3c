using Galvotec.Pos.Fiscal;

namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// A payment being registered on a fiscal sale.
/// </summary>
public sealed record FiscalSalePayment
{
    /// <summary>
    /// Required together with Amount, so a payment cannot be built without its type and sum.
    /// </summary>
    public required FiscalPaymentType Type { get; init; }

    /// <summary>Current (effective) payment amount.</summary>
    public required decimal Amount { get; init; }

    /// <summary>Method mediator (e.g. voucher number or coupon code); ignored for cash.</summary>
    public string? Mediator { get; init; }

    /// <summary>True for a payment reversal.</summary>
    public bool IsReversal { get; init; }
    /// <summary>
    /// Set alongside IsReversal; null when IsReversal is false, as the nullable type allows.
    /// </summary>
    public FiscalReversalKind? ReversalKind { get; init; }

    /// <summary>Bank completion flag for a card payment.</summary>
    public bool Completed { get; init; }

    /// <summary>Card approval code.</summary>
    public string? AuthCode { get; init; }

    /// <summary>Masked card number.</summary>
    public string? MaskedPan { get; init; }

    /// <summary>Acquiring bank name.</summary>
    public string? BankName { get; init; }

    /// <summary>
    /// Caller-owned stable identity of the payment row.
    /// </summary>
    public long? PaymentId { get; init; }

    /// <summary>
    /// For a reversal: the identity of the original payment row being reversed. Null for normal payments.
    /// </summary>
    public long? RelatedPaymentId { get; init; }

    /// <summary>
    /// Caller assertion that this card payment never reached the bank.
    /// </summary>
    public bool NeverTaken { get; init; }

    /// <summary>
    /// Raw status word reported for the card transaction.
    /// </summary>
    public int? RawStatus { get; init; }
}
