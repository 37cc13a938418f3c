using Galvotec.Pos.Fiscal.EInvoice;

namespace Galvotec.Pos.Fiscal.Models;

/// <summary>
/// Shared, provider-agnostic payment-pattern checks over a signed
/// document's collection rows.
/// </summary>
public static class FiscalSaleChecks
{
    /// <summary>
    /// True for a collection row that counts as a reversal:
    /// a completed row, or a status 16 row that has not yet been stamped
    /// completed.
    /// </summary>
    public static bool ReversalCounts(FiscalSalePayment r) =>
        r.Completed || r.RawStatus == 16;

    /// <summary>
    /// The source collections of a signed document.
    /// </summary>
    public static IReadOnlyList<FiscalSalePayment> Collections(FiscalSaleInfo sale) =>
        sale.Payments.Where(p => !p.IsReversal).ToList();

    /// <summary>
    /// The source collections not yet reversed on the signed document:
    /// matched by ÖdemeId when the reversal marker carries one, otherwise
    /// by payment type and amount.
    /// </summary>
    public static IReadOnlyList<FiscalSalePayment> Unreversed(FiscalSaleInfo sale)
    {
        // Reversal rows are gathered once so each collection is matched against the same list.
        var reversals = sale.Payments.Where(p => p.IsReversal).ToList();
        // A reversal without a RelatedPaymentId matches one collection of equal type and amount,
        // and is used up once matched.
        var unmatched = reversals.Where(r => ReversalCounts(r) && r.RelatedPaymentId is null).ToList();
        var result = new List<FiscalSalePayment>();
        foreach (var c in Collections(sale))
        {
            if (reversals.Any(r => ReversalCounts(r)
                                   && r.RelatedPaymentId is not null && r.RelatedPaymentId == c.PaymentId))
                continue;
            var i = unmatched.FindIndex(r => r.Type == c.Type && r.Amount == c.Amount);
            if (i >= 0)
            {
                unmatched.RemoveAt(i);
                continue;
            }
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// True when the document has collections and, per payment type, the
    /// reversed amounts cover the collected amounts.
    /// </summary>
    public static bool ReversedAmountsCover(FiscalSaleInfo sale)
    {
        // Amounts are compared per payment type after rounding, so a cash reversal never covers a
        // card collection.
        var collections = Collections(sale);
        // Status 16 rows are counted here as well as completed ones, matching ReversalCounts.
        var reversals = sale.Payments.Where(p => p.IsReversal && ReversalCounts(p)).ToList();
        // With no collections this returns false rather than vacuously true, so an empty document
        // is never treated as fully reversed.
        return collections.Count > 0
            && collections.GroupBy(c => c.Type).All(g =>
                FiscalMath.Round(reversals.Where(r => r.Type == g.Key).Sum(r => r.Amount))
                >= FiscalMath.Round(g.Sum(c => c.Amount)));
    }

    /// <summary>
    /// True when the signed document has collections and they are reversed
    /// either markerwise (every collection matched) or amountwise.
    /// </summary>
    public static bool AllCollectionsReversed(FiscalSaleInfo sale) =>
        Collections(sale).Count > 0
        && (Unreversed(sale).Count == 0 || ReversedAmountsCover(sale));
}
