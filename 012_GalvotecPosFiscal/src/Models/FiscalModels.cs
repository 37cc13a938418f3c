/*
 * Immutable records describing a fiscal sale receipt and an informational receipt, plus the
 * computed totals with VAT and payment breakdowns.
 */
namespace Galvotec.Pos.Fiscal.Models;

public sealed record FiscalReceipt
{
    public string? ReferenceId { get; init; }

    public string? SaleKey { get; init; }

    public string? CashierId { get; init; }

    public string? CashierPin { get; init; }

    public required IReadOnlyList<FiscalLine> Lines { get; init; }

    public FiscalAdjustment? ReceiptDiscount { get; init; }

    public required IReadOnlyList<FiscalPayment> Payments { get; init; }

    /// <summary>
    /// Defaults to an empty list, so code reading the footer can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> FooterLines { get; init; } = [];

    public FiscalCustomer? Customer { get; init; }

    public string Currency { get; init; } = "TRY";
}

public sealed record InfoReceipt
{
    public required InfoReceiptKind Kind { get; init; }

    public string? DocumentNo { get; init; }

    public DateTimeOffset? DocumentDate { get; init; }

    public FiscalCustomer? Customer { get; init; }

    public required decimal Amount { get; init; }

    public IReadOnlyList<FiscalPayment> Payments { get; init; } = [];

    public IReadOnlyList<string> Lines { get; init; } = [];
}

public sealed record VatTotal(decimal Rate, int? DepartmentNo, decimal GrossAmount, decimal VatAmount)
{
    /// <summary>
    /// Net is derived by subtracting VAT from gross, so gross already includes VAT; for example
    /// gross 118 with VAT 18 gives net 100.
    /// </summary>
    public decimal NetAmount => this.GrossAmount - this.VatAmount;
}

public sealed record PaymentTotal(FiscalPaymentType Type, string? Label, decimal Amount);

public sealed record FiscalTotals
{
    public decimal Total { get; init; }

    public decimal DiscountTotal { get; init; }

    public decimal VatTotal { get; init; }

    public IReadOnlyList<VatTotal> VatBreakdown { get; init; } = [];

    public IReadOnlyList<PaymentTotal> Payments { get; init; } = [];

    public decimal Paid { get; init; }

    /// <summary>
    /// Clamped at zero, so overpayment never shows as negative: Total 100 and Paid 120 give 0. Any
    /// excess is carried in Change, which is set directly rather than derived here.
    /// </summary>
    public decimal Remaining => decimal.Max(0m, this.Total - this.Paid);

    public decimal Change { get; init; }
}
