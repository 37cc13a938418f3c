/*
 * Defines the data carried by one branch's daily report package: an envelope paired with a payload
 * that holds the branch identity, business date, day-close state, report hash, currency and
 * grouped sales, payment, product, stock, transfer and tax figures. Required attributes mark the
 * fields that DataAnnotations validation demands. Nested summaries and lists start as empty
 * instances rather than null when they are not set.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.MultiBranch;

/// <summary>
/// BranchReport zarfı — plan §6.2. Header alanları ImportedPackages sütunlarına
/// doğrudan eşlenir (ListBranchReports üzerinden UI'ya gider; bu yüzden hepsi
/// Payload JSON'dan çıkarılmadan ayrı gönderilir).
/// </summary>
public sealed record BranchReportPackageDto(
    BranchReportEnvelope Envelope,
    BranchReportPayload Payload);

public sealed record BranchReportPayload
{
    /// <summary>
    /// Schema is 1 unless a sender sets another value.
    /// </summary>
    public int Schema { get; init; } = 1;

    [Required]
    public Guid PackageId { get; init; }

    public Guid? TenantId { get; init; }

    public Guid? LocationId { get; init; }

    [Required]
    public string BranchCode { get; init; } = string.Empty;

    [Required]
    public string BranchName { get; init; } = string.Empty;

    [Required]
    public DateOnly BusinessDate { get; init; }

    public bool IsDayClosed { get; init; }

    /// <summary>
    /// The null-forgiving initializer silences nullable warnings, so the hash stays null until a
    /// caller assigns it.
    /// </summary>
    [Required]
    public string DayReportHash { get; init; } = null !;

    [Required]
    public DateTime GeneratedAt { get; init; }

    /// <summary>
    /// Currency falls back to "TRY" when it is not supplied.
    /// </summary>
    [Required]
    public string Currency { get; init; } = "TRY";

    public long MenuVersion { get; init; }

    public BranchSalesSummary Sales { get; init; } = new();

    /// <summary>
    /// Each collection starts as an empty list, so a report with no payments, products, transfers
    /// or tax rates yields zero entries rather than null.
    /// </summary>
    public List<BranchPaymentTotal> Payments { get; init; } =
        new List<BranchPaymentTotal>();

    public List<BranchProductSales> Products { get; init; } =
        new List<BranchProductSales>();

    public BranchStockSummary Stock { get; init; } = new();

    public List<BranchTransferSummary> OutgoingTransfers { get; init; } =
        new List<BranchTransferSummary>();

    public List<BranchTaxRateTotal> TaxBreakdown { get; init; } =
        new List<BranchTaxRateTotal>();

    public List<BranchIncomingTransferSummary> IncomingTransfers { get; init; } =
        new List<BranchIncomingTransferSummary>();
}

/// <summary>
/// Satış özeti — sayısal alanlar tenant merkezindeki `saleRows[0]` mantığı ile
/// birebir uyumlu (plan §4.6.3).
/// </summary>
public sealed record BranchSalesSummary
{
    public int ClosedOrderCount { get; init; }

    /// <summary>
    /// Sale (Closed) sayısı. Eski sürümden gelen raporda null geçer — kullanan
    /// taraflar ClosedOrderCount'a düşer.
    /// </summary>
    public int? SaleCount { get; init; }

    public int CancelledOrderCount { get; init; }

    public int GuestCount { get; init; }

    public decimal GrossSales { get; init; }

    public decimal DiscountTotal { get; init; }

    public decimal CompTotal { get; init; }

    public decimal ServiceChargeTotal { get; init; }

    public decimal NetSales { get; init; }

    public decimal TaxTotal { get; init; }

    public decimal NetSalesExcludingTax { get; init; }

    public decimal VoidedTotal { get; init; }

    /// <summary>
    /// Both dismissed pre-order fields are nullable, so "not reported" stays distinct from a
    /// reported zero, as with SaleCount.
    /// </summary>
    public int? DismissedPreOrderCount { get; init; }

    public decimal? DismissedPreOrderTotal { get; init; }
}
