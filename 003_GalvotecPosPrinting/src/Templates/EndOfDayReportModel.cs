namespace Galvotec.Pos.Printing.Templates;

/// <summary>
/// End-of-day (Z-report) content, including the trial-sale exclusion figures,
/// the counter-top-up figures and the untransferred and dismissed pre-orders.
/// </summary>
public sealed record EndOfDayReportModel
{
  public required string BusinessName { get; init; }
  /// <summary>
  /// The business day this Z closes, kept as a date only; OpenedAt and ClosedAt carry the times.
  /// </summary>
  public required DateOnly BusinessDate { get; init; }
  /// <summary>
  /// Null when the day's open time is unknown; both timestamps keep their offset, so the terminal's
  /// local zone is preserved.
  /// </summary>
  public DateTimeOffset? OpenedAt { get; init; }
  public DateTimeOffset? ClosedAt { get; init; }
  public string? ClosedBy { get; init; }
  public decimal GrossSales { get; init; }
  public decimal NetSales { get; init; }
  /// <summary>
  /// Check and guest counts are independent figures, and either may be zero on a day with no sales.
  /// </summary>
  public int CheckCount { get; init; }
  public int GuestCount { get; init; }
  /// <summary>
  /// Defaults to an empty array rather than null, so a model built without payments still renders
  /// as an empty section.
  /// </summary>
  public IReadOnlyList<AmountLine> Payments { get; init; } = Array.Empty<AmountLine>();
  public IReadOnlyList<VatLine> VatBreakdown { get; init; } = Array.Empty<VatLine>();
  /// <summary>
  /// Discounts and complimentary items are reported as separate totals.
  /// </summary>
  public decimal DiscountTotal { get; init; }
  public decimal ComplimentaryTotal { get; init; }
  public int VoidCount { get; init; }
  public decimal VoidTotal { get; init; }
  public decimal CashOpening { get; init; }
  public decimal CashSales { get; init; }
  public decimal CashIn { get; init; }
  public decimal CashOut { get; init; }
  public decimal CashExpected { get; init; }
  /// <summary>
  /// Null means no drawer count was entered, which is distinct from a count of zero; CashExpected
  /// is always set.
  /// </summary>
  public decimal? CashCounted { get; init; }
  /// <summary>
  /// Null when no fiscal Z number applies to this close.
  /// </summary>
  public int? FiscalZNo { get; init; }
  /// <summary>
  /// Top products of the day.
  /// </summary>
  public IReadOnlyList<ProductSalesLine> TopProducts { get; init; } = Array.Empty<ProductSalesLine>();
  /// <summary>
  /// Optional; null prints no watermark.
  /// </summary>
  public string? Watermark { get; init; }
  /// <summary>Count of trial-sale checks excluded from the Z revenue aggregates.</summary>
  public int ExcludedTrialSaleCount { get; init; }
  /// <summary>VAT-inclusive total of those excluded trial-sale checks.</summary>
  public decimal ExcludedTrialSaleTotal { get; init; }
  /// <summary>Count of counter-top-up transactions included in this Z.</summary>
  public int CounterTopUpCount { get; init; }
  /// <summary>Cash in included counter-top-up transactions.</summary>
  public decimal CounterTopUpCash { get; init; }
  /// <summary>Card in included counter-top-up transactions.</summary>
  public decimal CounterTopUpCard { get; init; }
  /// <summary>Count of counter-top-up transactions included in this Z while already voided.</summary>
  public int CounterTopUpVoidCount { get; init; }
  /// <summary>Voided cash of those counter-top-up transactions.</summary>
  public decimal CounterTopUpVoidedCash { get; init; }
  /// <summary>Voided card of those counter-top-up transactions.</summary>
  public decimal CounterTopUpVoidedCard { get; init; }
  /// <summary>
  /// Pre-orders still untransferred at close time.
  /// </summary>
  public IReadOnlyList<UntransferredPreOrderLine> UntransferredPreOrders { get; init; } = Array.Empty<UntransferredPreOrderLine>();
  /// <summary>
  /// Pre-orders dismissed since the previous close.
  /// </summary>
  public IReadOnlyList<DismissedPreOrderLine> DismissedPreOrders { get; init; } = Array.Empty<DismissedPreOrderLine>();
}

/// <summary>
/// An untransferred pre-order noted on the Z.
/// </summary>
public sealed record UntransferredPreOrderLine(string CustomerName, string TableName, decimal EstimatedTotal);
