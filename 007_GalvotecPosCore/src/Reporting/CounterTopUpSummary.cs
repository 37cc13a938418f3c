/*
 * Summarises loyalty counter top-ups by payment method for reporting. From splits the input by
 * status: completed and voided top-ups both go into Count, Cash and Card, and voided ones are also
 * totalled separately. Requested top-ups add only to UnresolvedCount, and top-ups in any other
 * status are ignored.
 */
using Galvotec.Pos.Core.Loyalty;

namespace Galvotec.Pos.Core.Reporting;

public sealed record CounterTopUpSummary(
    int Count,
    decimal Cash,
    decimal Card,
    int VoidCount,
    decimal VoidedCash,
    decimal VoidedCard,
    int UnresolvedCount)
{
    /// <summary>
    /// Net figures remove voided amounts from the gross totals; for example, completed cash 10 plus
    /// voided cash 4 gives Cash 14, VoidedCash 4 and NetCash 10.
    /// </summary>
    public decimal NetCash => Cash - VoidedCash;
    public decimal NetCard => Card - VoidedCard;

    public static CounterTopUpSummary From(
        IEnumerable<LoyaltyCounterTopUp> items)
    {
        // The input is listed once, so it is enumerated a single time.
        var all = items.ToList();
        var counted = all.Where(
            t => t.Status is
                CounterTopUpStatus.Completed
                or CounterTopUpStatus.Voided)
            .ToList();
        var voided = counted.Where(
            t => t.Status == CounterTopUpStatus.Voided)
            .ToList();
        return new CounterTopUpSummary(
            Count: counted.Count,
            Cash: counted.Where(
                t => t.Method == CounterTopUpMethod.Cash)
                .Sum(t => t.Amount),
            Card: counted.Where(
                t => t.Method == CounterTopUpMethod.Card)
                .Sum(t => t.Amount),
            VoidCount: voided.Count,
            VoidedCash: voided.Where(
                t => t.Method == CounterTopUpMethod.Cash)
                .Sum(t => t.Amount),
            VoidedCard: voided.Where(
                t => t.Method == CounterTopUpMethod.Card)
                .Sum(t => t.Amount),
            UnresolvedCount: all.Count(
                t => t.Status == CounterTopUpStatus.Requested));
    }
}
