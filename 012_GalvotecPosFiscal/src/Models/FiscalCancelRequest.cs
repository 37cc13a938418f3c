using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// An İptal/İade refund request.
/// </summary>
public sealed record FiscalCancelRequest
{
    /// <summary>
    /// POS-local identifier of the sale being cancelled — required.
    /// </summary>
    public required string SaleKey { get; init; }

    /// <summary>
    /// Required for accountability.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>
    /// The amount the POS computed for this refund, if known.
    /// </summary>
    public decimal? ExpectedTotal { get; init; }
}
