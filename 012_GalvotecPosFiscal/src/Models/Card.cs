namespace Galvotec.Pos.Fiscal.Models;

/// <summary>Authorization data returned by a POS terminal.</summary>
public sealed record CardAuthorization
{
    /// <summary>
    /// Defaults to false, so an authorization built without setting this reads as declined.
    /// </summary>
    public bool Approved { get; init; }
    public string? AuthCode { get; init; }
    public string? MaskedPan { get; init; }
    public string? BankName { get; init; }
    public string? ResponseCode { get; init; }
    /// <summary>
    /// Zero when unset; the shown code does not tell single payment from unset.
    /// </summary>
    public int Installments { get; init; }
}

/// <summary>One card payment amount on a sale (multi-installment / multi-blue-card split).</summary>
public sealed record CardPaymentResult(int PaymentIndex, decimal Amount, CardAuthorization Authorization);
