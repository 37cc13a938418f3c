/*
 * Carries one order's complete state as an immutable positional record: where and by whom it was
 * served, when it opened and closed, its money figures, its lines, payments and tax breakdown, and
 * its fiscal receipt details. With nullable annotations enabled, each string, Guid or value marked
 * with a question mark may be null.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Fiscal;

namespace Galvotec.Pos.Contracts.Orders;

/// <summary>
/// Every parameter after TaxBreakdown has a default, so positional construction can omit them; left
/// unset, DocumentType is Receipt, FiscalRecoveryRequired and IsTrialSale are false, and the rest
/// are null.
/// </summary>
public sealed record OrderDto(
    Guid Id, int OrderNo, DateOnly BusinessDate, OrderType Type, OrderStatus Status, string Currency,
    Guid? TableId, string? TableName, int GuestCount,
    Guid? CustomerId, string? CustomerName, string? DeliveryAddress, string? ChannelName, string? ExternalReference, string? Note,
    Guid WaiterUserId, string? WaiterName,
    DateTimeOffset OpenedAt, DateTimeOffset UpdatedAt, DateTimeOffset? ClosedAt,
    decimal Subtotal, DiscountDto? Discount, decimal DiscountAmount,
    decimal? ServiceChargePercent, decimal ServiceChargeAmount,
    decimal TotalAmount, decimal PaidAmount, decimal Balance,
    string? FiscalReceiptNo, string? CancelReason, Guid? MergedIntoOrderId,
    IReadOnlyList<OrderLineDto> Lines, IReadOnlyList<PaymentDto> Payments, IReadOnlyList<TaxLineDto> TaxBreakdown,
    int? FiscalZNo = null, string? FiscalEkuNo = null,
    bool FiscalRecoveryRequired = false,
    string? FiscalRecoveryNote = null,
    DateTimeOffset? FiscalRecoveryAt = null,
    FiscalDocumentType DocumentType = FiscalDocumentType.Receipt,
    string? BuyerTaxIdMasked = null,
    string? BuyerName = null,
    string? DocumentWarning = null,
    bool IsTrialSale = false,
    string? CustomerLabelName = null,
    string? FiscalSaleKey = null);
