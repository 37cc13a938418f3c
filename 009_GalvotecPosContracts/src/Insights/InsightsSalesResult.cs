/*
 * Immutable records carrying sales-insight figures: sales totals, hourly buckets, an open-order
 * snapshot, and per-channel and per-order-type totals. Every required member must be set in any
 * object initializer, or the code does not compile. Each Empty is an expression-bodied property,
 * so every access builds a fresh zeroed instance. Being records, instances compare by value across
 * all members.
 */
namespace Galvotec.Pos.Contracts.Insights;

/// <summary>
/// Each total here is set by whoever builds the record; nothing in this type derives one figure
/// from another, so AverageTicket or NetSales can disagree with the counts if supplied that way.
/// </summary>
public sealed record InsightsSales
{
    public required int ClosedOrderCount { get; init; }
    public required int CancelledOrderCount { get; init; }
    public required int GuestCount { get; init; }
    public required decimal GrossSales { get; init; }
    public required decimal DiscountTotal { get; init; }
    public required decimal CompTotal { get; init; }
    public required decimal ServiceChargeTotal { get; init; }
    public required decimal NetSales { get; init; }
    public required decimal TaxTotal { get; init; }
    public required decimal NetSalesExcludingTax { get; init; }
    public required decimal VoidedTotal { get; init; }
    public required int CompCount { get; init; }
    public required int VoidedLineCount { get; init; }
    public required decimal AverageTicket { get; init; }
    /// <summary>
    /// These five optional figures stay null unless set, and Empty leaves them null, so null means
    /// "not supplied" rather than zero.
    /// </summary>
    public int? SaleCount { get; init; }
    public int? DismissedPreOrderCount { get; init; }
    public decimal? DismissedPreOrderTotal { get; init; }
    public int? UntransferredPreOrderCount { get; init; }
    public decimal? UntransferredPreOrderTotal { get; init; }

    /// <summary>A day with no sales: every required figure is zero.</summary>
    public static InsightsSales Empty => new()
    {
        ClosedOrderCount = 0, CancelledOrderCount = 0, GuestCount = 0, GrossSales = 0m,
        DiscountTotal = 0m, CompTotal = 0m, ServiceChargeTotal = 0m, NetSales = 0m, TaxTotal = 0m,
        NetSalesExcludingTax = 0m, VoidedTotal = 0m, CompCount = 0, VoidedLineCount = 0,
        AverageTicket = 0m,
    };
}

public sealed record InsightsHourBucket
{
    /// <summary>
    /// Hour is a plain int with no range check here; callers decide its range.
    /// </summary>
    public required int Hour { get; init; }
    public required int OrderCount { get; init; }
    public required decimal NetSales { get; init; }
}

public sealed record InsightsOpenOrders
{
    public required int OpenOrderCount { get; init; }
    public required int OpenTableCount { get; init; }
    public required decimal OpenAmount { get; init; }

    /// <summary>No open orders or tables.</summary>
    public static InsightsOpenOrders Empty => new() { OpenOrderCount = 0, OpenTableCount = 0, OpenAmount = 0m };
}

public sealed record InsightsChannelTotal
{
    public required InsightsChannel Channel { get; init; }
    public required int OrderCount { get; init; }
    public required decimal NetSales { get; init; }
}

public sealed record InsightsOrderTypeTotal
{
    /// <summary>
    /// Amount, not NetSales, is the money figure here, unlike the channel and hour records.
    /// </summary>
    public required OrderType Type { get; init; }
    public required int OrderCount { get; init; }
    public required decimal Amount { get; init; }
}
