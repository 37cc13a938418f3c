using Galvotec.Pos.Contracts.Inventory;
namespace Galvotec.Pos.Server.Insights;
/// <summary>Per-order provenance of a fiscal cancel.</summary>
public sealed record InsightsFiscalCancelExtra(Guid Id, DateTimeOffset At, int OrderNo, string TableName, decimal Amount, string PaymentSummary, string Reason, string RequestedBy, string? ApprovedBy, bool WithoutReceipt, string Source);
/// <summary>A lot expiring within the exposure horizon.</summary>
public sealed record InsightsExpiringItem(string Name, decimal Quantity, StockUnit Unit, DateOnly ExpiryDate);
/// <summary>Per-day provenance lists the day-close note carries.</summary>
public sealed record InsightsDayCloseExtras
{
    public List<string> ProductCategories { get; init; } = new();
    /// <summary>
    /// The key is the user id rather than the display name, so a mid-day rename still lands in one
    /// entry instead of splitting that person's figures across two.
    /// </summary>
    public Dictionary<string, InsightsStaffExtra> Staff { get; init; } = new(); // keyed by userId (stable) — name can change mid-day
    /// <summary>
    /// Nullable, unlike the lists above, so a day with no supplier payment data can be told apart
    /// from an empty one.
    /// </summary>
    public InsightsSupplierPayments? SupplierPayments { get; init; }
}
