/*
 * Builds proposals for splitting an order's bill into numbered SplitPart entries: equal shares of
 * the balance, one part per guest, caller-chosen groups of lines, or caller-chosen amounts. Each
 * method is static and reads the order. Parts are numbered from 1 in list order. ByItems and
 * ByAmounts append a remainder part for whatever the caller's input leaves uncovered.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Orders;

public static class BillSplitter
{
    /// <summary>
    /// Caps the part count in Equally and the amount count in ByAmounts; ByItems does not check its
    /// group count against it.
    /// </summary>
    public const int MaxParts = 50;

    public static IReadOnlyList<SplitPart> Equally(Order order, int parts)
    {
        // Only 2 to 50 equal parts are accepted, since a single part would not split anything.
        if (parts < 2 || parts > MaxParts)
        {
            throw new DomainException("split_parts_invalid");
        }

        // Each share comes from MoneyMath.Allocate over the balance. The empty selection list
        // means an equal share is not tied to any line.
        return MoneyMath.Allocate(order.Balance, parts)
            .Select((a, i) => new SplitPart(i + 1, DomainMessages.Format("split.equal", i + 1), a, []))
            .ToList();
    }

    public static IReadOnlyList<SplitPart> ByGuests(Order order)
    {
        // Effective amounts are looked up by line id for every open line below.
        var effective = order.GetEffectiveLineAmounts();
        var open = order.ActiveLines.Where(l => !l.IsSettled).ToList();
        var parts = new List<SplitPart>();
        var idx = 1;
        // Guests are sorted by number, so part numbers follow guest numbers: guests 3 and 1 become
        // part 1 (guest 1) and part 2 (guest 3). A null selection quantity takes the whole line.
        foreach (var g in open.Where(l => l.GuestNo.HasValue).GroupBy(l => l.GuestNo!.Value).OrderBy(g => g.Key))
        {
            parts.Add(new SplitPart(idx++,
                DomainMessages.Format("split.guest", g.Key),
                g.Sum(l => effective[l.Id]),
                g.Select(l => new LineSelection(l.Id, null)).ToList()));
        }
        // Unsettled lines without a guest number form one shared part, numbered after the last
        // guest part. If there are none, no shared part is added.
        var shared = open.Where(l => !l.GuestNo.HasValue).ToList();
        if (shared.Count > 0)
        {
            parts.Add(new SplitPart(idx, DomainMessages.Get("split.shared"),
                shared.Sum(l => effective[l.Id]),
                shared.Select(l => new LineSelection(l.Id, null)).ToList()));
        }

        return parts;
    }

    public static IReadOnlyList<SplitPart> ByItems(Order order, IReadOnlyList<IReadOnlyList<LineSelection>> groups)
    {
        if (groups.Count == 0)
        {
            throw new DomainException("split_parts_invalid");
        }

        // Aynı satırı hem gruplarda hem hesapta kullanmak veya bir grupta satırın
        // miktarını aşmak engellenir — ikisi de bölünmüş hesapların toplamını
        // siparişin borcundan yukarı çıkarırdı.
        var used = new Dictionary<Guid, decimal>();
        // For a line of quantity 3, selections of 2 and null (the whole 3) add up to 5 > 3, so the
        // call throws. An id that is not in order.Lines also throws.
        foreach (var sel in groups.SelectMany(g => g))
        {
            var line = order.Lines.FirstOrDefault(l => l.Id == sel.LineId)
                       ?? throw new DomainException("selection_invalid");
            used[sel.LineId] = used.GetValueOrDefault(sel.LineId) + (sel.Quantity ?? line.Quantity);
            if (used[sel.LineId] > line.Quantity)
            {
                throw new DomainException("selection_invalid");
            }
        }

        var parts = new List<SplitPart>();
        for (var i = 0; i < groups.Count; i++)
        {
            parts.Add(new SplitPart(
                i + 1, DomainMessages.Format("split.part", i + 1), order.CalculateSelectionAmount(groups[i], true), groups[i]));
        }

        // Gruplarda seçilmeyen kalan miktarlar ayrı sorumluluk grubuna alınır;
        // sipariş sonunda tüm satır miktarları ödenmiş olarak kapanmalıdır.
        var leftover = order.ActiveLines.Where(l => !l.IsSettled)
            .Select(l => new LineSelection(l.Id, l.Quantity - used.GetValueOrDefault(l.Id)))
            .Where(s => s.Quantity > 0)
            .ToList();
        // The remainder part takes every unselected quantity. For example, a line of 4 with 1
        // selected leaves a selection of 3, numbered groups.Count + 1.
        if (leftover.Count > 0)
        {
            parts.Add(new SplitPart(groups.Count + 1, DomainMessages.Get("split.remainder"),
                order.CalculateSelectionAmount(leftover, true), leftover));
        }

        return parts;
    }

    public static IReadOnlyList<SplitPart> ByAmounts(Order order, IReadOnlyList<decimal> amounts)
    {
        // Unlike Equally, a single amount is allowed here, up to MaxParts.
        if (amounts.Count > MaxParts || amounts.Count == 0)
        {
            throw new DomainException("split_parts_invalid");
        }

        if (amounts.Any(a => a <= 0))
        {
            throw new DomainException("amount_invalid");
        }

        // Amounts are rounded before they are summed, so the cap is checked on the values that end
        // up in the parts.
        var rounded = amounts.Select(MoneyMath.Round).ToList();
        var total = rounded.Sum();
        if (total > order.Balance)
        {
            throw new DomainException("split_amounts_exceed");
        }

        var parts = rounded.Select((a, i) =>
            new SplitPart(i + 1, DomainMessages.Format("split.part", i + 1), a, [])).ToList();
        // With a balance of 100 and amounts 30 and 50, the parts are 30, 50 and a remainder of 20.
        // An exact match adds no remainder.
        if (total < order.Balance)
        {
            parts.Add(new SplitPart(parts.Count + 1, DomainMessages.Get("split.remainder"), order.Balance - total, []));
        }

        return parts;
    }
}
