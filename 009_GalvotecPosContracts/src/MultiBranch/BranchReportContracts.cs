/*
 * Immutable data records describing pieces of a per-branch report: payment totals, product sales,
 * a stock cost summary, outgoing and incoming transfers, and tax-rate totals. They hold no logic;
 * properties are init-only, and non-nullable strings default to empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.MultiBranch;

public sealed record BranchPaymentTotal
{
    public PaymentType Type { get; init; }
    public int Count { get; init; }
    public decimal Amount { get; init; }
}

public sealed record BranchProductSales
{
    public Guid ProductId { get; init; }
    /// <summary>
    /// Nullable, unlike ProductId, so a sale line can carry no value here.
    /// </summary>
    public Guid? CentralProductId { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal Quantity { get; init; }
    public decimal Amount { get; init; }
}

public sealed record BranchStockSummary
{
    public decimal SalesCost { get; init; }
    public decimal CompCost { get; init; }
    public decimal WasteCost { get; init; }
    public decimal PurchasesNet { get; init; }
    public decimal CountAdjustmentValue { get; init; }
    public decimal ClosingStockValue { get; init; }
    /// <summary>
    /// Nullable like CriticalItems, and nothing here ties this count to that list's length.
    /// </summary>
    public int? CriticalItemCount { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by its items.
    /// </summary>
    public List<BranchCriticalStockItem>? CriticalItems { get; init; }
}

public sealed record BranchTransferSummary
{
    public string DocumentCode { get; init; } = string.Empty;
    public string ToBranchCode { get; init; } = string.Empty;
    public string? ExternalReference { get; init; }
    public decimal CostTotal { get; init; }
    public int LineCount { get; init; }
}

public sealed record BranchTaxRateTotal
{
    public decimal RatePercent { get; init; }
    public decimal BaseExcludingTax { get; init; }
    public decimal Tax { get; init; }
}

/// <summary>
/// Same shape as BranchTransferSummary, with FromBranchCode in place of ToBranchCode.
/// </summary>
public sealed record BranchIncomingTransferSummary
{
    public string DocumentCode { get; init; } = string.Empty;
    public string FromBranchCode { get; init; } = string.Empty;
    public string? ExternalReference { get; init; }
    public decimal CostTotal { get; init; }
    public int LineCount { get; init; }
}
