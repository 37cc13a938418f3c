using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Customers;

/// <summary>
/// Manuel tahsilat: satış döngüsü dışından cari hesaba ödeme kaydı.
/// </summary>
public sealed record AccountPaymentRequest
{
    /// <summary>
    /// Validation rejects zero and negative amounts; a payment must be at least 0.01 and at most
    /// 100,000,000.
    /// </summary>
    [Range(0.01, 100_000_000)] public decimal Amount { get; init; }

    [StringLength(200)] public string? Note { get; init; }

    public PaymentType Method { get; init; } = PaymentType.Cash;
}
