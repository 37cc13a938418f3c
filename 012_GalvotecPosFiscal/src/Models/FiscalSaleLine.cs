namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// A sale line returned by the integrated POS during an active fiscal sale.
/// </summary>
public sealed record FiscalSaleLine
{
    /// <summary>POS-side bill detail identity.</summary>
    public long? ItemId { get; init; }

    /// <summary>1-based ordinal of this line in the receipt.</summary>
    public int? ItemNo { get; init; }

    /// <summary>
    /// Nullable; a line may arrive without a name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>Final quantity of the line.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Final unit price of the line.</summary>
    public decimal UnitPrice { get; init; }

    /// <summary>Final line total.</summary>
    public decimal Total { get; init; }

    /// <summary>VAT rate (percent) for the line.</summary>
    public decimal VatRate { get; init; }

    /// <summary>
    /// Tax-group code for the line.
    /// </summary>
    public string? TaxGroupCode { get; init; }

    /// <summary>POS reports the line was removed from the bill.</summary>
    public bool Removed { get; init; }

    /// <summary>Unit of the line, when the device reports one.</summary>
    public string? Unit { get; init; }

    /// <summary>Stock (product) id of the line, when known.</summary>
    public long? StockId { get; init; }
}
