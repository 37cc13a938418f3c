/*
 * Request and result records for querying a fiscal device about an order, plus a record saying
 * whether a fiscal cancel may proceed and on what conditions.
 */
using System.ComponentModel.DataAnnotations;
using Galvotec.Pos.Contracts.Orders;

namespace Galvotec.Pos.Contracts.Fiscal;

public sealed record FiscalDeviceQueryRequest
{
    /// <summary>
    /// Validation rejects the default empty note, since Required disallows empty strings, and any
    /// note outside 2 to 200 characters.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 2)]
    public string Note { get; init; } = string.Empty;
}

public sealed record FiscalDeviceQueryResultDto(
    OrderDto Order,
    string DeviceState,
    bool Resolved,
    string Message);

public sealed record FiscalCancelCheckDto(
    Guid OrderId,
    bool Allowed,
    string? BlockCode,
    string? BlockReason,
    decimal Amount,
    IReadOnlyList<PaymentDto> Payments,
    bool RequiresReceiptProof,
    bool CanCancelWithoutReceipt,
    bool RequiresOwnerApproval,
    string? OwnerApprovalReason,
    int ExpectedMaxSeconds,
    string? DocumentNo,
    string? SaleKey,
    FiscalCancelPolicyDto Policy);
