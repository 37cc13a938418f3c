using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Fiscal;

/// <summary>
/// Fiskal siparişte ödeme iptali isteği. <c>PaymentId</c> verilirse yalnız o ödeme iptal edilir.
/// </summary>
public sealed record OrderFiscalCancelRequest
{
    /// <summary>
    /// Reason defaults to empty, so a request that omits it fails Required; a given reason must be
    /// 3 to 200 characters.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 3)]
    public string Reason { get; init; } = string.Empty;

    [StringLength(1000)]
    public string? ReceiptProof { get; init; }

    /// <summary>
    /// These attributes never check WithoutReceipt against ReceiptProof, so both may be set
    /// together.
    /// </summary>
    public bool WithoutReceipt { get; init; }

    [StringLength(12)]
    public string? LoyaltyManagerPin { get; init; }

    [NotEmptyGuid]
    public Guid? PaymentId { get; init; }
}
