namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Cumulative totals from the fiscal memory since last Z.
/// Used by the Drawer Reconciliation feature.
/// </summary>
public sealed record FiscalTotals
{
    public decimal Cash { get; init; }
    public decimal Card { get; init; }
    public decimal Cheque { get; init; }
    public decimal FreeKredi { get; init; }
    public decimal Foreign { get; init; }
    /// <summary>
    /// Computed on each read, e.g. cash 100 plus card 50 gives 150; VAT fields are not included.
    /// </summary>
    public decimal Total => Cash + Card + Cheque + FreeKredi + Foreign;

    public decimal KdvToplam { get; init; }
    public decimal KdvHaric { get; init; }
}
