using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Services.Demo;

public sealed partial class DemoPosApi : IPosApi, IMenuBoardApi
{
    private PromotionResultDto runPromotions(List<OrderLine> lines, List<(Guid PromotionId, PromotionDefinitionDto Def)> rules, OrderType type, string? coupon, bool staff, bool member, bool customer, bool manual)
    {
        // Each whole unit of quantity becomes its own entry so rules can claim single units; lines
        // that are comped, manually discounted or have a fractional quantity never take part in
        // line promotions.
        var units = lines.Where(l => !l.Comp && l.Manual == 0 && l.Qty == decimal.Truncate(l.Qty)).SelectMany(l => Enumerable.Range(0, (int)l.Qty).Select(_ => l)).ToList();
        var used = new bool[units.Count];
        var owner = new Dictionary<Guid, Guid>();
        var applied = new Dictionary<Guid, (Guid PromotionId, string Name, decimal Amount, decimal Free)>();
        var log = new List<AppliedPromotionDto>();
        // Rules run from highest priority down, and the first rule to claim a unit keeps it, so
        // priority decides which promotion wins a contested unit.
        var ordered = rules.Where(r => IsEligible(r.Def, type, staff, member, customer)).OrderByDescending(r => r.Def.Priority).ToList();
        foreach (var (id, d) in ordered.Where(r => r.Def.Kind != PromotionKind.BasketDiscount))
        {
            var name = string.IsNullOrWhiteSpace(d.ReceiptLabel) ? d.Name : d.ReceiptLabel;
            var assign = new List<(int Unit, decimal Amount, bool IsGift)>(); int uses = 0;
            var free = Enumerable.Range(0, units.Count).Where(i => !used[i] && units[i].ProductId != null).ToList();
            switch (d.Kind)
            {
                case PromotionKind.ItemDiscount:
                    foreach (var ui in free.Where(i => units[i].ProductId != null))
                    {
                        assign.Add((ui, d.RewardKind == PromotionRewardKind.Percent ? units[ui].Price * d.RewardValue / 100m : d.RewardKind == PromotionRewardKind.Amount ? Math.Min(d.RewardValue, units[ui].Price) : Math.Max(0, units[ui].Price - d.RewardValue), false));
                        uses++;
                    }
                    break;
                case PromotionKind.BuyXPayY:
                case PromotionKind.NthItemDiscount: {
                    int need = d.Kind == PromotionKind.BuyXPayY ? d.BuyQuantity : d.NthItem;
                    // Number of units per group that get the reward; for the nth-item rule it is
                    // the last unit of each group of NthItem.
                    int pay = d.Kind == PromotionKind.BuyXPayY ? d.BuyQuantity - d.PayQuantity : 1;
                    // Units are taken most expensive first, so each group's discounted units are
                    // its cheapest; with BuyQuantity 3 and PayQuantity 2, units priced 10, 8, 5
                    // give the 5 for free.
                    var ordered_idx = free.Where(i => units[i].ProductId != null).OrderByDescending(i => units[i].Price).ToList();
                    for (int off = 0; off + need <= ordered_idx.Count; off += need) {
                        var grp = ordered_idx.Skip(off).Take(need).ToList();
                        foreach (var ui in grp.Take(need - pay)) assign.Add((ui, 0, false));
                        foreach (var ui in grp.Skip(need - pay)) assign.Add((ui, d.Kind == PromotionKind.BuyXPayY ? units[ui].Price : units[ui].Price * d.RewardValue / 100m, false));
                        uses++;
                    }
                    break; }
                case PromotionKind.BuyXGetY: {
                    var gifts = free.Where(i => units[i].ProductId == d.GiftProductId).OrderBy(i => units[i].Price).ToList();
                    // Buy units can be any other unclaimed product; gifts are taken cheapest
                    // first.
                    var buys = free.Where(i => !gifts.Contains(i)).ToList();
                    while (buys.Count >= d.BuyQuantity && gifts.Count >= d.GiftQuantity) {
                        foreach (var ui in buys.Take(d.BuyQuantity)) assign.Add((ui, 0, false));
                        foreach (var ui in gifts.Take(d.GiftQuantity)) assign.Add((ui, units[ui].Price, true));
                        buys = buys.Skip(d.BuyQuantity).ToList();
                        gifts = gifts.Skip(d.GiftQuantity).ToList();
                        uses++;
                    }
                    break; }
                case PromotionKind.Bundle: {
                    var local = new HashSet<int>();
                    while (true) {
                        var picked = new List<int>();
                        foreach (var c in d.Components) {
                            var got = free.Where(i => units[i].ProductId is { } pid && _products.TryGetValue(pid, out var p) && TargetIncludes(c.Target, p) && !local.Contains(i)).OrderByDescending(i => units[i].Price).Take(c.Quantity).ToList();
                            if (got.Count < c.Quantity) { picked.Clear(); break; }
                            picked.AddRange(got);
                        }
                        if (picked.Count == 0) break;
                        var base_ = picked.Sum(i => units[i].Price);
                        var reward = d.RewardKind == PromotionRewardKind.Percent ? base_ * d.RewardValue / 100m : d.RewardKind == PromotionRewardKind.FixedPrice ? base_ - d.RewardValue : Math.Min(d.RewardValue, base_);
                        // A fixed bundle price at or above the picked units' sum gives no reward
                        // and ends the search.
                        if (reward <= 0) break;
                        // The bundle reward is split over its units by price share; with a 30 base
                        // and a 6 reward, a 20 unit gets 4 and a 10 unit gets 2.
                        foreach (var ui in picked) { assign.Add((ui, reward * units[ui].Price / base_, false)); local.Add(ui); }
                        uses++;
                    }
                    break; }
            }
            var agg = assign.GroupBy(a => units[a.Unit].Id).Select(g => ( Key: g.Key, Amt: Money.Round(g.Sum(x => x.Amount)), Qty: (decimal)g.Count(), Gift: (decimal)g.Count(x => x.IsGift) )).Where(x => x.Amt > 0 || x.Gift > 0).ToList();
            if (agg.Sum(x => x.Amt) <= 0) continue;
            // Units are marked used only when the rule yields a positive total, so a rule that
            // gives nothing leaves its units free for lower-priority rules; a unit claimed with a
            // zero amount is still consumed.
            foreach (var a in assign) { used[a.Unit] = true; owner[units[a.Unit].Id] = id; }
            // Several units of one line merge into one entry, so a line carries at most one
            // promotion; a later rule that claims other units of the same line adds its amount to
            // that entry.
            foreach (var g in agg) applied[g.Key] = applied.TryGetValue(g.Key, out var prev) ? (prev.PromotionId, prev.Name, prev.Amount + g.Amt, prev.Free + g.Gift) : (id, name, g.Amt, g.Gift);
            log.Add(new AppliedPromotionDto(id, d.Name, name, d.Kind, PromotionLevel.Line, agg.Sum(x => x.Amt), uses, agg.Select(x => new AffectedLineDto(x.Key, null, x.Qty, x.Amt, x.Gift)).ToList(), null));
        }
        decimal orderAmt = 0; string? ocode = null;
        var hints = new List<PromotionHintDto>();
        // Basket tiers are measured on the net after manual and line discounts.
        var net = lines.Where(l => !l.Comp).Sum(l => Money.Round(l.Price * l.Qty) - l.Manual) - applied.Values.Sum(v => v.Amount);
        foreach (var (id, d) in ordered.Where(r => r.Def.Kind == PromotionKind.BasketDiscount))
        {
            if (manual && !d.AllowWithManualOrderDiscount) continue;
            var hit = d.Tiers.Where(t => t.Threshold <= net).OrderByDescending(t => t.Threshold).FirstOrDefault();
            var next = d.Tiers.Where(t => t.Threshold > net).OrderBy(t => t.Threshold).FirstOrDefault();
            if (next is not null) hints.Add(new PromotionHintDto(id, d.Name, Money.Format(next.Threshold - net, I18n.Current.Currency) + I18n.Current.BasketHintAdd + (next.Kind == PromotionRewardKind.Percent ? $"{I18n.Current.BasketHintPercent}{next.Value.ToString(I18n.Current.PercentFormat)}" : Money.Format(next.Value, I18n.Current.Currency)) + I18n.Current.BasketHintOrder + d.Name + I18n.Current.BasketHintDisc, next.Threshold - net));
            // Only the first matching basket rule in priority order gives the order discount, but
            // every rule still adds a hint toward its next tier.
            if (hit is not null && orderAmt <= 0)
                { orderAmt = Money.Round(hit.Kind == PromotionRewardKind.Percent ? net * hit.Value / 100m : Math.Min(hit.Value, net)); ocode = string.IsNullOrWhiteSpace(d.ReceiptLabel) ? d.Name : d.ReceiptLabel; log.Add(new AppliedPromotionDto(id, d.Name, ocode, d.Kind, PromotionLevel.Basket, orderAmt, 1, [], d.RequiresCoupon ? coupon : null)); }
        }
        return new PromotionResultDto(log, applied.Select(kv => new LinePromotionDto(kv.Key, kv.Value.PromotionId, kv.Value.Name, kv.Value.Amount, kv.Value.Free, false)).ToList(), orderAmt, ocode, hints);
    }
}
