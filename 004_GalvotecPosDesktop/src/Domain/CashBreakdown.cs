/*
 * Turns a cash session into display rows for the drawer count: the opening float, cash sales, any
 * pay-ins and pay-outs, then the expected drawer total. The total is taken from the session as
 * given and is not recomputed from the other rows.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Cash;

namespace Galvotec.Pos.Desktop.Domain;

public sealed record CashBreakdownLine(string Label, decimal Amount, string? Note = null, bool IsOut = false, bool IsTotal = false)
{
    public string AmountText => (IsOut ? "−" : string.Empty) + Money.Format(Amount, "zł");
}

public static class CashBreakdown
{
    public static IReadOnlyList<CashBreakdownLine> For(CashSessionDto? s)
    {
        // Without an expected cash figure there is no total row, so nothing is shown at all.
        if (s?.ExpectedCash is not { } expected)
            return [];

        var ins = s.Movements.Where(m => m.Type == CashMovementType.In).Sum(m => m.Amount);
        var outs = s.Movements.Where(m => m.Type == CashMovementType.Out).Sum(m => m.Amount);

        var lines = new List<CashBreakdownLine>
        {
            new("Float", s.OpeningCash),
            new("Cash sales", s.CashSales ?? 0m, "meaning you rang — not what's owed"),
        };
        // Pay-in and pay-out rows appear only when their summed movements are nonzero, so a
        // session with no movements yields three rows.
        if (ins != 0) lines.Add(new("Pay in", ins));
        if (outs != 0) lines.Add(new("Pay out", outs, IsOut: true));
        lines.Add(new("In the drawer", expected, IsTotal: true));
        return lines;
    }
}
