/*
 * Turns one Pavo cancellation DTO into display strings for a list row, formatting time and amount
 * with Turkish culture; it holds no state beyond the wrapped item.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>Pavo iptallerinin görünüm satırı; fişsiz iptaller etiketlenir. DTO'nun üzerine ince sarmalayıcı
/// (FiscalReconciliationRow deseni).</summary>
public sealed record FiscalCancellationRow(FiscalCancellationDto Item)
{
    /// <summary>
    /// With a null TableName the format yields a double space, as in "#12  · 14:05"; Replace
    /// collapses it to one.
    /// </summary>
    public string Text =>
        string.Format(Money.Turkish, "#{0} {1} · {2} · {3}", Item.OrderNo, Item.TableName ?? string.Empty,
            Item.At.ToLocalTime().ToString("HH:mm", Money.Turkish), Item.Reason).Replace("  ", " ");

    public string Detail => $"{Item.PaymentSummary} · isteyen {Item.RequestedBy} · onaylayan {Item.ApprovedBy ?? "-"}";

    public string AmountText => Money.Format(Item.Amount, "TRY");

    public bool IsWithoutReceipt => Item.WithoutReceipt;

    public bool IsFromReconciliation => Item.Source == FiscalCancelSource.Reconciliation;
}
