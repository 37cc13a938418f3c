/*
 * Holds one business day's point-of-sale results as an immutable record. It covers order and
 * receipt counts, sales, discount, tax and return totals, and breakdown lists for payment types,
 * tax rates, products, users, voids and cash sessions. Every property is init-only, so values can
 * only be set in an object initializer.
 */
using System.Collections.Generic;

namespace Galvotec.Pos.Core.Reporting;

public sealed record EndOfDayReport
{
    /// <summary>
    /// These three are required, so an object initializer that leaves any of them out fails to
    /// compile. The other counts and totals default to zero.
    /// </summary>
    public required System.DateOnly BusinessDate { get; init; }
    public required System.DateTimeOffset GeneratedAt { get; init; }
    public required string Currency { get; init; }

    public int ClosedOrderCount { get; init; }
    public int OpenOrderCount { get; init; }
    public decimal OpenOrdersTotal { get; init; }
    public int CancelledOrderCount { get; init; }
    public int GuestCount { get; init; }

    public decimal GrossSales { get; init; }
    public decimal LineDiscountTotal { get; init; }
    public decimal CompTotal { get; init; }
    public int CompCount { get; init; }
    public decimal OrderDiscountTotal { get; init; }
    public decimal ServiceChargeTotal { get; init; }
    public decimal NetSales { get; init; }
    public decimal TaxTotal { get; init; }
    public decimal NetSalesExcludingTax { get; init; }
    public decimal AverageTicket { get; init; }

    public int SaleCount { get; init; }
    public int VoidedLineCount { get; init; }
    public decimal VoidedTotal { get; init; }
    public int FiscalReceiptCount { get; init; }
    public int UnsentCollectionOrderCount { get; init; }
    public decimal UnsentCollectionTotal { get; init; }
    public int SplitReceiptOrderCount { get; init; }
    public int NonFiscalReceiptCount { get; init; }

    /// <summary>
    /// Breakdown lists start as empty arrays, so a report built without them still enumerates as
    /// empty instead of failing on null.
    /// </summary>
    public IReadOnlyList<PaymentTypeTotal> ByPaymentType { get; init; } = System.Array.Empty<PaymentTypeTotal>();
    public IReadOnlyList<TaxRateTotal> ByTaxRate { get; init; } = System.Array.Empty<TaxRateTotal>();
    public IReadOnlyList<OrderTypeTotal> ByOrderType { get; init; } = System.Array.Empty<OrderTypeTotal>();
    public IReadOnlyList<ProductSalesLine> ProductSales { get; init; } = System.Array.Empty<ProductSalesLine>();
    public IReadOnlyList<UserSalesLine> UserSales { get; init; } = System.Array.Empty<UserSalesLine>();
    public IReadOnlyList<VoidLine> Voids { get; init; } = System.Array.Empty<VoidLine>();
    public IReadOnlyList<CashSessionSummary> CashSessions { get; init; } = System.Array.Empty<CashSessionSummary>();
    /// <summary>
    /// Unlike the lists, this summary has no real default. The null! only silences the nullable
    /// warning, so the property stays null unless the creator sets it.
    /// </summary>
    public CounterTopUpSummary CounterTopUps { get; init; } = null!;
    public int ReturnCount { get; init; }
    public decimal ReturnTotal { get; init; }
    public decimal SalesBeforeReturns { get; init; }
}
