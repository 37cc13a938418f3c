namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Short, side-effect-free snapshot of a sale as the device sees it. Used as the
/// post-action verification step: after any pay/return/void, a fresh read of the
/// sale (by SaleKey) tells us the device's actual state.
/// </summary>
public sealed record FiscalSaleInfo
{
    /// <summary>The key the sale was queried by (echoed back so callers can correlate).</summary>
    public required string SaleKey { get; init; }

    /// <summary>Normalized state. <see cref="FiscalSaleState.NotFound"/> when the device has no such sale.</summary>
    public required FiscalSaleState State { get; init; }

    /// <summary>
    /// The raw underlying status code, when one exists. <c>null</c> when the state is inferred
    /// from something else and there's no underlying status to expose.
    /// </summary>
    public int? RawStatus { get; init; }

    /// <summary>Numeric device sale id, if resolvable. <c>null</c> for <see cref="FiscalSaleState.NotFound"/>.</summary>
    public long? DeviceSaleId { get; init; }

    /// <summary>Display sale number (e.g. "0011-0000123"), if resolvable.</summary>
    public string? DeviceSaleNumber { get; init; }

    /// <summary>
    /// The printed document (PosNo-ReceiptNo), if known. May be <c>null</c> even when
    /// <see cref="HasDocument"/> is <c>true</c>.
    /// </summary>
    public string? DocumentNo { get; init; }

    /// <summary>
    /// <c>true</c> when the device reports a printed document for this sale. May be <c>true</c>
    /// while <see cref="DocumentNo"/> is still <c>null</c>.
    /// </summary>
    public bool HasDocument { get; init; }

    /// <summary>Total sale amount, if known.</summary>
    public decimal? Total { get; init; }

    /// <summary>
    /// Amount already returned against this sale, if the device tracks it. <c>null</c> when unknown.
    /// Compare with <see cref="Total"/> to tell a fully-returned sale apart from a partial one.
    /// </summary>
    public decimal? ReturnedAmount { get; init; }

    /// <summary>
    /// When the sale was created on the device, if known. <c>null</c> when unknown.
    /// </summary>
    public DateTimeOffset? SaleDate { get; init; }

    /// <summary>
    /// The payments registered against this sale, when the device report includes them. Empty otherwise.
    /// </summary>
    public IReadOnlyList<FiscalSalePayment> Payments { get; init; } = Array.Empty<FiscalSalePayment>();

    /// <summary>
    /// The line items on this sale (name, quantity, price, amount), when the device report includes them.
    /// Empty otherwise.
    /// </summary>
    public IReadOnlyList<FiscalSaleLine> Lines { get; init; } = Array.Empty<FiscalSaleLine>();
}
