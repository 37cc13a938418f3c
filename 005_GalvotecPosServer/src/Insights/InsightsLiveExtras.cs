/*
 * Declares init-only records that carry supplementary insights data. One container record groups a
 * tax breakdown, product categories, per-key staff figures, register opening times, purchasing and
 * supplier payment summaries, and fiscal cancellations and returns, with staff and return details
 * in their own records.
 */
namespace Galvotec.Pos.Server.Insights;

public sealed record InsightsLiveExtras
{
    public List<Contracts.MultiBranch.BranchTaxRateTotal> TaxBreakdown { get; init; } = new();
    public List<string> TopProductCategories { get; init; } = new();
    public Dictionary<string, InsightsStaffExtra> Staff { get; init; } = new();
    public List<DateTimeOffset?> RegisterOpenedAt { get; init; } = new();
    /// <summary>
    /// Unlike the collections above, this list and the two lists below it have no initializer, so
    /// they stay null unless an object initializer sets them.
    /// </summary>
    public List<InsightsExpiringItem> ExpiringItems { get; init; }
    public Contracts.Purchasing.PurchaseSuggestionSummaryDto? Purchasing { get; init; }
    public List<DateOnly> RejectedDayCloses { get; init; }
    public List<InsightsFiscalCancelExtra> FiscalCancellations { get; init; }
    public InsightsSupplierPayments? SupplierPayments { get; init; }
    public List<InsightsFiscalReturnExtra>? FiscalReturns { get; init; }
}

public sealed record InsightsSupplierPayments(
    decimal Total,
    int Count
);

public sealed record InsightsStaffExtra
{
    public decimal VoidedTotal { get; init; }
    public int VoidedLineCount { get; init; }
    public decimal CompTotal { get; init; }
    public int CompCount { get; init; }
    public decimal DiscountTotal { get; init; }
    public DateTimeOffset? ShiftStartedAt { get; init; }
}

/// <summary>
/// This is a positional record, so two returns compare equal only when every field matches, Id
/// included.
/// </summary>
public sealed record InsightsFiscalReturnExtra(
    Guid Id,
    DateTimeOffset At,
    int OrderNo,
    string TableName,
    decimal Amount,
    string PaymentSummary,
    string Items,
    string Reason,
    string RequestedBy,
    string ApprovedBy,
    bool WithoutReceipt
);
