namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// One line being returned.
/// </summary>
public sealed record FiscalReturnLine
{
    /// <summary>Item name as printed on the receipt.</summary>
    public required string Name { get; init; }

    /// <summary>Quantity being returned (positive).</summary>
    public required decimal Quantity { get; init; }

    /// <summary>Unit price.</summary>
    public required decimal UnitPrice { get; init; }

    /// <summary>Line amount (typically <c>UnitPrice * Quantity</c>).</summary>
    public required decimal Amount { get; init; }

    /// <summary>Original position of the sale line on the receipt. <c>null</c> when unknown.</summary>
    public int? ItemIndex { get; init; }

    /// <summary>Unit of the line, matched against the sale line's unit.</summary>
    public string? Unit { get; init; }

    /// <summary>Stock (product) id, matched first against the sale lines. <c>null</c> when unknown.</summary>
    public long? StockId { get; init; }
}

/// <summary>
/// A single tender portion of a return refund — method + amount, with an optional free-text tender name.
/// </summary>
public sealed record FiscalReturnPayment
{
    /// <summary>
    /// Refund method for this portion; the device registers each entry as its own tender.
    /// </summary>
    public required FiscalPaymentType Type { get; init; }

    /// <summary>
    /// Amount refunded through this tender. The entries together make up the return's refund split.
    /// </summary>
    public required decimal Amount { get; init; }

    /// <summary>
    /// Optional tender name for display. Null leaves the type as the only description.
    /// </summary>
    public string? Label { get; init; }
}

/// <summary>
/// Partial (per-item / amount-adjusting) return request.
/// </summary>
public sealed record FiscalPartialReturnRequest
{
    /// <summary>Sale from the device (DeviceSaleNumber preferred, or numeric id).</summary>
    public required string SaleKey { get; init; }

    /// <summary>Reference to reuse if the call is retried (idempotency key).</summary>
    public required string ReturnKey { get; init; }

    /// <summary>Free-text reason for the return.</summary>
    public required string Reason { get; init; }

    /// <summary>Lines being returned.</summary>
    public required IReadOnlyList<FiscalReturnLine> Lines { get; init; }

    /// <summary>The return's tender split — method + amount per entry.</summary>
    public required IReadOnlyList<FiscalReturnPayment> Payments { get; init; }

    /// <summary>Expected magnitude of the return total (e.g. sum of <see cref="Lines"/>), if known.</summary>
    public decimal? ExpectedTotal { get; init; }
}
