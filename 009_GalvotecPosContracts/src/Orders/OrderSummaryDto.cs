/*
 * Summarizes one order for listings and adds derived views of its fiscal receipts, cancellations
 * and partial returns; the derived properties are marked JsonIgnore, so only the constructor
 * fields are serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts.Fiscal;
using System.Text.Json.Serialization;

namespace Galvotec.Pos.Contracts.Orders;

public sealed record OrderSummaryDto(
    Guid Id,
    int OrderNo,
    DateOnly BusinessDate,
    OrderType Type,
    OrderStatus Status,
    string? TableName,
    string? CustomerName,
    string? WaiterName,
    int GuestCount,
    decimal TotalAmount,
    decimal PaidAmount,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    bool FiscalRecoveryRequired = false,
    string? ChannelName = null,
    string? FiscalSaleKey = null,
    IReadOnlyList<FiscalReceiptDto>? Receipts = null,
    IReadOnlyList<FiscalCancellationDto>? FiscalHistory = null,
    IReadOnlyList<FiscalReturnDto>? PartialReturns = null)
{
    [JsonIgnore]
    public bool HasFiscalHistory => (FiscalHistory?.Count ?? 0) > 0 || (PartialReturns?.Count ?? 0) > 0;

    /// <summary>
    /// Null lists count as empty; cancellations and returns are merged, sorted by At, and returned
    /// as plain objects. OrderBy is stable, so on equal times cancellations stay ahead of returns.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<object> HistoryItems => (FiscalHistory ?? Array.Empty<FiscalCancellationDto>()).Select(c => new { c.At, Item = (object)c })
        .Concat((PartialReturns ?? Array.Empty<FiscalReturnDto>()).Select(r => new { r.At, Item = (object)r }))
        .OrderBy(x => x.At)
        .Select(x => x.Item)
        .ToList();

    [JsonIgnore]
    public int ValidReceiptCount => FiscalReceipts.ValidCount(Receipts);

    /// <summary>
    /// Two or more valid receipts mark the order as split.
    /// </summary>
    [JsonIgnore]
    public bool IsSplitReceipt => ValidReceiptCount >= 2;

    [JsonIgnore]
    public bool AwaitingFiscalReceipt => OrderFiscalState.AwaitingReceipt(Status, TotalAmount, PaidAmount, FiscalRecoveryRequired);
}
