/*
 * Defines the validated request for recording a payment to a supplier, plus the records returned
 * for one payment, payment list rows and per-supplier balances.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record SupplierPaymentRequest
{
    public Guid? SupplierId { get; init; }
    public Guid? DocumentId { get; init; }
    /// <summary>
    /// Validation rejects zero and negative amounts, so 0.01 is the smallest accepted payment.
    /// </summary>
    [Range(0.01, 10_000_000)] public decimal Amount { get; init; }
    /// <summary>
    /// An omitted method defaults to Cash, and validation rejects numbers that match no defined
    /// enum member.
    /// </summary>
    [EnumDataType(typeof(SupplierPaymentMethod))] public SupplierPaymentMethod Method { get; init; } = SupplierPaymentMethod.Cash;
    [StringLength(300)] public string? Note { get; init; }
}

public sealed record SupplierPaymentDto(Guid Id, Guid? SupplierId, string SupplierName, Guid? DocumentId, string? DocumentCode, decimal Amount, SupplierPaymentMethod Method, DateTimeOffset PaidAt, string UserName, Guid? CashMovementId, decimal? DocumentRemaining, decimal? SupplierRemaining);
public sealed record SupplierPaymentRowDto(Guid Id, DateOnly BusinessDate, Guid? SupplierId, string SupplierName, string? DocumentCode, decimal Amount, SupplierPaymentMethod Method, DateTimeOffset PaidAt, string UserName, bool IsReversed, bool IsDayClosed);
public sealed record SupplierBalanceDto(Guid? SupplierId, string SupplierName, decimal Debt, decimal Paid, decimal Remaining);
