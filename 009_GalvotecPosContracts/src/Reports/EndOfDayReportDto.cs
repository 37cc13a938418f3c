using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Reports;
/// <summary>
/// Positional record: parameters after CashSessions carry defaults, so new ones must also have
/// defaults and go at the end to keep existing positional calls compiling. Generated equality
/// compares the list members by reference, not by their contents.
/// </summary>
public sealed record EndOfDayReportDto(
    DateOnly BusinessDate,
    DateTimeOffset GeneratedAt,
    string Currency,
    bool IsDayClosed,
    int ClosedOrderCount,
    int OpenOrderCount,
    decimal OpenOrdersTotal,
    int CancelledOrderCount,
    int GuestCount,
    decimal GrossSales,
    decimal LineDiscountTotal,
    decimal CompTotal,
    int CompCount,
    decimal OrderDiscountTotal,
    decimal ServiceChargeTotal,
    decimal NetSales,
    decimal TaxTotal,
    decimal NetSalesExcludingTax,
    decimal AverageTicket,
    int VoidedLineCount,
    decimal VoidedTotal,
    int FiscalReceiptCount,
    IReadOnlyList<PaymentTypeTotalDto> ByPaymentType,
    IReadOnlyList<TaxRateTotalDto> ByTaxRate,
    IReadOnlyList<OrderTypeTotalDto> ByOrderType,
    IReadOnlyList<ProductSalesLineDto> ProductSales,
    IReadOnlyList<UserSalesLineDto> UserSales,
    IReadOnlyList<VoidLineDto> Voids,
    IReadOnlyList<CashSessionSummaryDto> CashSessions,
    // Trial flag and the counts of what was kept out of the figures
    // during the trial period.
    bool IsTrialPeriod = false,
    int ExcludedTrialSaleCount = 0,
    decimal ExcludedTrialSaleTotal = 0m,
    // Null on a default construction (older callers / test fixtures).
    Galvotec.Pos.Contracts.Loyalty.CounterTopUpSummaryDto? CounterTopUps = null,
    // Number of non-fiscal receipts recorded this business day.
    int NonFiscalReceiptCount = 0,
    // Earlier day that is still not closed; null when there is none.
    DateOnly? PendingPreviousDay = null,
    // Collection notices issued this day but not yet transferred.
    IReadOnlyList<UntransferredPreOrderDto>? UntransferredPreOrders = null,
    // Pre-order dismissals recorded today.
    IReadOnlyList<DismissedPreOrderDto>? DismissedPreOrders = null,
    // This day's fiscal cancellations, distinct from `Voids`.
    IReadOnlyList<Galvotec.Pos.Contracts.Fiscal.FiscalCancellationDto>? FiscalCancellations = null,
    // Fiscal reconciliation run status; null hides the section.
    Galvotec.Pos.Contracts.Fiscal.FiscalReconciliationRunDto? FiscalReconciliation = null,
    // Receipt-type breakdown counts.
    int SplitReceiptOrderCount = 0,
    int SaleCount = 0,
    int UnsentCollectionOrderCount = 0,
    decimal UnsentCollectionTotal = 0m,
    // Partially refunded rollup. Additive, default null (= render nothing).
    Galvotec.Pos.Contracts.Fiscal.FiscalReturnSummaryDto? PartialReturnSummary = null,
    IReadOnlyList<Galvotec.Pos.Contracts.Fiscal.FiscalReturnDto>? PartialReturns = null)
{
    // Init-only and outside the constructor, so it is set only through an object initializer or a
    // `with` expression; when omitted it stays 0, the same as a day with no returns.
    public int ReturnCount { get; init; }

    // Like ReturnCount, this defaults to 0m when not set in an initializer.
    public decimal ReturnTotal { get; init; }

    // Defaults to 0m when not set, and nothing here ties it to NetSales or ReturnTotal.
    public decimal SalesBeforeReturns { get; init; }
}
