/*
 * Chooses which promotions apply to an order and how much each one takes off. A Run splits each
 * line into priced units and filters and prepares the rules. It then either applies the rules
 * strictly in priority order, or searches several greedy orders of product rules, tops each with
 * basket rules and keeps the best-scoring Solution. Product rules claim units through shared
 * consumed and owner arrays, so a unit discounted by one rule is not available to the next rule in
 * the same pass. The chosen Solution becomes per-rule and per-line results, plus gift suggestions
 * and next-tier basket hints.
 */
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Orders;

namespace Galvotec.Pos.Core.Promotions;

public static class PromotionEngine
{
    /// <summary>
    /// Whole-number quantities up to this bound are split into one unit per piece. Larger or
    /// fractional quantities stay a single unit, and only item discounts can use such a unit.
    /// </summary>
    private const int MaxUnitsPerLine = 500;
    /// <summary>
    /// How many of the top rules by standalone gain each get a greedy pass that starts with that
    /// rule.
    /// </summary>
    private const int SearchStarts = 8;
    /// <summary>
    /// How many distinct stackable product solutions a search keeps before the empty solution is
    /// appended.
    /// </summary>
    private const int TopProductSolutions = 3;

    /// <summary>
    /// A missing options argument falls back to the defaults. The Run holds all per-order state, so
    /// each call starts from scratch.
    /// </summary>
    public static PromotionEvaluation Evaluate(
        IReadOnlyList<PromotionRule> rules,
        PromotionContext context,
        PromotionEngineOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(context);
        options ??= PromotionEngineOptions.Default;
        var run = new Run(context, options);
        return run.Execute(rules);
    }

    /// <summary>
    /// The tier a basket earns: the highest threshold not above the given base amount.
    /// </summary>
    public static (BasketTier? Tier, decimal Amount) BasketTierFor(PromotionRule rule, decimal baseAmount)
    {
        // Among the tiers whose threshold is at or below the base, the one with the highest
        // threshold wins. Example: tiers at 100 and 200 with a base of 250 pick the 200 tier. An
        // amount reward is capped at the base, so an amount of 300 on that tier would be cut to
        // 250.
        var tier = rule.Tiers.Where(t => t.Threshold <= baseAmount)
            .OrderByDescending(t => t.Threshold)
            .FirstOrDefault();
        // A base of zero or less earns nothing, even when a tier threshold is zero or negative.
        if (tier is null || baseAmount <= 0m) return (null, 0m);
        var amount = tier.Kind == PromotionRewardKind.Percent
            ? MoneyMath.Percent(baseAmount, tier.Value)
            : Math.Min(MoneyMath.Round(tier.Value), baseAmount);
        return (tier, Math.Max(0m, amount));
    }

    /// <summary>
    /// Per-line data for every input line in LineNo/LineId order, so an index here matches
    /// Unit.Line and the per-line arrays in RuleState.
    /// </summary>
    private sealed class LineInfo
    {
        public required PromotionLineInput Input;
        public int Index;
        /// <summary>
        /// Gross minus the manual discount, floored at zero, and zero for complimentary lines.
        /// Basket bases and per-line discount caps are measured against it.
        /// </summary>
        public decimal BaseTotal;
        public decimal Gross;
        /// <summary>
        /// Set when the line carries a manual discount. Such a line only takes a product rule that
        /// allows manually discounted lines.
        /// </summary>
        public bool Manual;
    }

    /// <summary>
    /// One discountable piece of a line. Index is its position in the unit list and its key into
    /// the consumed arrays.
    /// </summary>
    private sealed class Unit
    {
        public int Index;
        public int Line;
        public decimal Quantity;
        public decimal Base;
        /// <summary>
        /// True for the one-per-piece units of whole quantities. Buy X pay Y, nth item, bundle and
        /// gift rules only draw from these units.
        /// </summary>
        public bool Counted;
    }

    /// <summary>
    /// A rule that passed filtering, with per-line match flags computed once. Order is its position
    /// in the filtered priority order and serves as its identity in owner arrays and solution keys.
    /// </summary>
    private sealed class RuleState
    {
        public required PromotionRule Rule;
        public int Order;
        /// <summary>
        /// The discount the rule gives when applied alone to an untouched basket. It drops rules
        /// that give nothing and ranks the search orders.
        /// </summary>
        public decimal StandaloneGain;
        public bool[] Target = [];
        public bool[] Gift = [];
        public bool[][] Components = [];
        public bool[] Schedule = [];
        /// <summary>
        /// What remains of the staff daily amount allowance. MaxValue means no amount limit
        /// applies.
        /// </summary>
        public decimal StaffRemaining = decimal.MaxValue;
    }

    /// <summary>
    /// The discount assigned to one unit. A zero discount marks a unit that was used as a paid or
    /// qualifying item.
    /// </summary>
    private sealed record Item(int Unit, decimal Discount, bool Gift);

    private sealed class ProductApplication
    {
        public required RuleState Rule;
        public int Applications;
        public decimal Total;
        public List<Item> Items { get; } = [];
        /// <summary>
        /// Keyed by line index: the quantity of units used, the discount allocated after caps, and
        /// the gift quantity.
        /// </summary>
        public Dictionary<int, (decimal Quantity, decimal Allocated, decimal Gift)> PerLine { get; } = [];
    }

    private sealed class BasketApplication
    {
        public required RuleState Rule;
        public decimal Amount;
    }

    /// <summary>
    /// A candidate outcome made of product applications plus basket applications, scored by
    /// SolutionComparer.
    /// </summary>
    private sealed class Solution
    {
        public List<ProductApplication> Products { get; } = [];
        public List<BasketApplication> Baskets { get; } = [];
        public decimal Total => Products.Sum(p => p.Total) + Baskets.Sum(b => b.Amount);
        public int PrioritySum => Products.Sum(p => p.Rule.Rule.Priority) + Baskets.Sum(b => b.Rule.Rule.Priority);
        public int Count => Products.Count + Baskets.Count;
        /// <summary>
        /// Names the set of rules used, sorted so insertion order does not matter. Basket entries
        /// are offset by 1000 to keep them apart from product entries.
        /// </summary>
        public string Key => string.Join("|", Products.Select(p => p.Rule.Order)
                                              .Concat(Baskets.Select(b => 1000 + b.Rule.Order)).OrderBy(x => x));
    }

    /// <summary>
    /// Holds the order being evaluated: its lines, its units and the order-level base. All of these
    /// are fixed in the constructor and read by every solver.
    /// </summary>
    private sealed class Run
    {
        private readonly PromotionContext _ctx;
        private readonly PromotionEngineOptions _opt;
        private readonly decimal _orderBase;
        private readonly List<LineInfo> _lines = [];
        private readonly List<Unit> _units = [];

        public Run(PromotionContext ctx, PromotionEngineOptions opt)
        {
            _ctx = ctx;
            _opt = opt;
            // Sorting fixes the line indexes, so unit order and tie-breaks do not depend on the
            // order of the caller's list.
            var ordered = ctx.Lines.OrderBy(l => l.LineNo).ThenBy(l => l.LineId).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                var input = ordered[i];
                var gross = MoneyMath.Round(input.Quantity * input.UnitPrice);
                // A manual discount larger than the gross leaves a base of zero rather than a
                // negative one.
                var baseTotal = input.IsComplimentary ? 0m : Math.Max(0m, gross - input.ManualDiscountAmount);
                var info = new LineInfo { Input = input, Index = i, Gross = gross, BaseTotal = baseTotal, Manual = input.ManualDiscountAmount > 0m };
                _lines.Add(info);
                // Such lines stay in _lines and count toward _orderBase, but they get no units, so
                // no product rule can discount them.
                if (input.IsComplimentary || input.IsLocked || baseTotal <= 0m || input.Quantity <= 0m) continue;

                // Example: quantity 3 becomes three units of quantity 1. Quantity 2.5, or 600,
                // becomes one unit carrying the whole quantity.
                var whole = input.Quantity == Math.Truncate(input.Quantity) && input.Quantity <= MaxUnitsPerLine;
                if (whole)
                {
                    var pieces = (int)input.Quantity;
                    // The line base is split over the pieces using equal weights.
                    var share = MoneyMath.AllocateByWeights(baseTotal, Enumerable.Repeat(1m, pieces).ToArray());
                    for (var u = 0; u < pieces; u++)
                        _units.Add(new Unit { Index = _units.Count, Line = i, Quantity = 1m, Base = share[u], Counted = true });
                }
                else
                {
                    _units.Add(new Unit { Index = _units.Count, Line = i, Quantity = input.Quantity, Base = baseTotal, Counted = false });
                }
            }
            // The sum of every line's base, locked lines included. It is compared against a rule's
            // minimum order amount.
            _orderBase = _lines.Sum(l => l.BaseTotal);
        }

        /// <summary>
        /// Filters the rules, prepares the survivors, picks a solution in the configured mode, and
        /// assembles the result with suggestions and hints.
        /// </summary>
        public PromotionEvaluation Execute(IReadOnlyList<PromotionRule> rules)
        {
            var states = new List<RuleState>();
            var order = 0;
            // Priority descending, then Id, gives a stable order. Order numbers are handed out in
            // this sequence, and only to rules that pass the order constraints.
            foreach (var rule in rules.OrderByDescending(r => r.Priority).ThenBy(r => r.Id))
            {
                if (!rule.IsActive) continue;
                if (_ctx.SuppressedPromotionIds.Contains(rule.Id)) continue;
                if (PromotionRuleValidator.Validate(rule).Count > 0) continue;
                if (!PassesOrderConstraints(rule, out var staffRemaining)) continue;
                // Order is assigned here, before the schedule checks below, so the Order values of
                // kept rules can have gaps.
                var state = Prepare(rule, order++);
                state.StaffRemaining = staffRemaining;
                // A line rule needs at least one line that was added while its schedule was
                // active. A basket rule is checked against the time the order was opened.
                if (rule.Level == PromotionLevel.Line && !state.Schedule.Any(x => x)) continue;
                if (rule.Level == PromotionLevel.Basket && !rule.Schedule.IsActiveAt(_ctx.OrderOpenedAt.DateTime)) continue;
                states.Add(state);
            }

            var hints = new List<PromotionHint>();
            // When no rule is usable, the empty evaluation is returned, with no hints or
            // suggestions.
            if (states.Count == 0) return PromotionEvaluation.Empty;

            var product = states.Where(s => s.Rule.Level == PromotionLevel.Line).ToList();
            var basket = states.Where(s => s.Rule.Level == PromotionLevel.Basket).ToList();
            // Each product rule's standalone gain is measured on fresh arrays, ignoring every
            // other rule.
            foreach (var state in product)
                state.StandaloneGain = ApplyProduct(state, new bool[_units.Count], new int?[_lines.Count])?.Total ?? 0m;

            // PriorityOrder applies the rules one after another. Any other mode searches for the
            // highest-saving combination.
            var best = _opt.Mode == PromotionSelectionMode.PriorityOrder
                ? PriorityOrderSolution(states)
                : BestSolution(product, basket);

            var suggestions = GiftSuggestions(best, product);
            CollectBasketHints(best, basket, hints);
            return Build(best, suggestions, hints);
        }

        /// <summary>
        /// Checks the order-level conditions of a rule. staffRemaining is only narrowed when the
        /// rule requires staff and has a daily amount limit. Example: a limit of 200 with 150.50
        /// already used leaves 49.50, while a used amount of 200 or more rejects the rule.
        /// </summary>
        private bool PassesOrderConstraints(PromotionRule r, out decimal staffRemaining)
        {
            staffRemaining = decimal.MaxValue;
            if (!r.Channels.Contains(_ctx.OrderType)) return false;
            // An empty branch list means any branch. Otherwise the branch code must be present and
            // must match, ignoring case.
            if (r.BranchCodes.Count > 0 && (_ctx.BranchCode is null ||
                !r.BranchCodes.Contains(_ctx.BranchCode, StringComparer.OrdinalIgnoreCase))) return false;
            // A coupon rule needs the coupon in the context to be tied to this very rule.
            if (r.RequiresCoupon && _ctx.CouponPromotionId != r.Id) return false;
            if (r.RequiresLoyaltyMember && !_ctx.IsLoyaltyMember) return false;
            if (r.RequiresCustomer && !_ctx.HasCustomer) return false;
            // A first-order rule needs a known customer with no previous orders.
            if (r.FirstOrderOnly && (!_ctx.HasCustomer || _ctx.CustomerPreviousOrders > 0)) return false;
            // A rule with a daily limit but no usage entry for today is allowed.
            if (r.MaxUsesPerDay is { } daily && _ctx.UsesToday.TryGetValue(r.Id, out var used) && used >= daily) return false;
            if (r.MinimumOrderAmount is { } minimum && _orderBase < minimum) return false;
            if (r.RequiresStaff)
            {
                if (!_ctx.HasStaff) return false;
                if (r.StaffDailyLimitCount is { } limitCount && _ctx.StaffUsesToday >= limitCount) return false;
                if (r.StaffDailyLimitAmount is { } limitAmount)
                {
                    staffRemaining = MoneyMath.Round(limitAmount - _ctx.StaffUsedAmountToday);
                    if (staffRemaining <= 0m) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Precomputes per-line flags for target, schedule, gift and each bundle component, so the
        /// solvers only index arrays. The schedule flag is judged at the time each line was added.
        /// </summary>
        private RuleState Prepare(PromotionRule rule, int order)
        {
            var state = new RuleState { Rule = rule, Order = order };
            var n = _lines.Count;
            state.Target = new bool[n];
            state.Schedule = new bool[n];
            state.Gift = new bool[n];
            state.Components = rule.Components.Select(_ => new bool[n]).ToArray();

            for (var i = 0; i < n; i++)
            {
                var p = _lines[i].Input;
                state.Target[i] = rule.Target.Matches(p.ProductId, p.CategoryId);
                state.Schedule[i] = rule.Schedule.IsActiveAt(p.AddedAt.DateTime);
                // Gift flags are only set for buy X get Y rules. A fixed-product gift matches on
                // the product id, any other selection matches on the gift target, and a missing
                // gift target matches nothing.
                state.Gift[i] = rule.Kind == PromotionKind.BuyXGetY
                    && (rule.GiftSelection != GiftSelection.FixedProduct
                        ? rule.GiftTarget?.Matches(p.ProductId, p.CategoryId) ?? false
                        : rule.GiftProductId == p.ProductId);
                for (var c = 0; c < rule.Components.Count; c++)
                    state.Components[c][i] = rule.Components[c].Target.Matches(p.ProductId, p.CategoryId);
            }
            return state;
        }

        // --- Solvers ----------------------------------------------------

        private Solution BestSolution(List<RuleState> product, List<RuleState> basket)
        {
            // Builds every candidate and keeps the best by SolutionComparer. The candidates are
            // stackable product combinations each topped with stackable baskets, plus each
            // exclusive rule on its own. Exclusive rules never share a solution with any other
            // rule.
            var solutions = new List<Solution>();

            // Stackable product rule combinations, each topped with the stackable basket rules.
            var stackable = product.Where(p => p.Rule.Stacking == PromotionStacking.Stackable && p.StandaloneGain > 0m).ToList();
            // Only stackable product rules with a positive standalone gain take part in the
            // search. ProductSolutions always returns an empty solution, which lets stackable
            // baskets also stand alone.
            var stackBasket = basket.Where(b => b.Rule.Stacking == PromotionStacking.Stackable).ToList();
            foreach (var s in ProductSolutions(stackable))
            {
                // Products are copied into a new Solution, so baskets added here do not appear in
                // other candidates built from the same product applications.
                var sol = CloneProducts(s);
                AddBaskets(sol, stackBasket);
                solutions.Add(sol);
            }

            // Each exclusive product rule alone.
            foreach (var r in product.Where(p => p.Rule.Stacking == PromotionStacking.Exclusive && p.StandaloneGain > 0m))
            {
                // Re-applied on fresh arrays, so the rule is measured against the whole basket.
                var app = ApplyProduct(r, new bool[_units.Count], new int?[_lines.Count]);
                if (app is null || app.Total <= 0m) continue;
                var sol = new Solution();
                sol.Products.Add(app);
                solutions.Add(sol);
            }
            // Each exclusive basket rule alone.
            foreach (var r in basket.Where(b => b.Rule.Stacking == PromotionStacking.Exclusive))
            {
                // An exclusive basket rule is measured against an empty solution, that is, with no
                // product discounts taken off its base.
                var app = ApplyBasket(r, new Solution());
                if (app is null || app.Amount <= 0m) continue;
                var sol = new Solution();
                sol.Baskets.Add(app);
                solutions.Add(sol);
            }

            // With no candidate at all, an empty solution is returned.
            return solutions.Count == 0 ? new Solution() : solutions.OrderBy(s => s, Run.SolutionComparer.Instance).First();
        }

        /// <summary>
        /// A greedy pass keeps whatever it applied first, so several starting orders
        /// are explored and the best few results kept.
        /// </summary>
        private IEnumerable<Solution> ProductSolutions(List<RuleState> rules)
        {
            // The empty solution is always a candidate, so applying nothing is compared against
            // every greedy result.
            var result = new List<Solution> { new() };
            if (rules.Count == 0) return result;

            var byGain = rules.OrderByDescending(r => r.StandaloneGain).ThenByDescending(r => r.Rule.Priority)
                              .ThenBy(r => r.Order).ToList();
            var byPriority = rules.OrderByDescending(r => r.Rule.Priority).ThenByDescending(r => r.StandaloneGain)
                              .ThenBy(r => r.Order).ToList();
            // The search orders are priority-first, gain-first, and one order per top-gain rule
            // with that rule moved to the front. Example: gains A 30, B 20, C 10 give A B C (run
            // once), B A C and C A B, plus the priority order.
            var orders = new List<List<RuleState>> { byPriority, byGain };

            // Each single rule first, then the rest — explores "a smaller applicable rule
            // saves more than the biggest one", which is the classic greedy failure.
            foreach (var first in byGain.Take(SearchStarts))
                orders.Add(new[] { first }.Concat(byGain.Where(r => !ReferenceEquals(r, first))).ToList());

            // Orders with the same rule sequence are run only once.
            var seen = new HashSet<string>();
            foreach (var order in orders)
            {
                var key = string.Join(",", order.Select(r => r.Order));
                if (!seen.Add(key)) continue;
                // Each order gets its own greedy pass. The results are then grouped by rule set
                // and total, the best TopProductSolutions are kept, and an empty solution is
                // appended.
                result.Add(Greedy(order));
            }
            // Keep only the best few distinct ones to bound the search.
            return result.GroupBy(s => s.Key + "#" + s.Total.ToString(System.Globalization.CultureInfo.InvariantCulture))
                         .Select(g => g.First()).OrderBy(s => s, Run.SolutionComparer.Instance)
                         .Take(TopProductSolutions).Append(new Solution());
        }

        /// <summary>
        /// Applies the rules in the given order on shared arrays, so each rule sees only the units
        /// earlier rules left. A rule that saves nothing is skipped without claiming any unit.
        /// </summary>
        private Solution Greedy(IEnumerable<RuleState> order)
        {
            var consumed = new bool[_units.Count];
            var owner = new int?[_lines.Count];
            var sol = new Solution();
            foreach (var state in order)
            {
                var app = ApplyProduct(state, consumed, owner);
                if (app is null || app.Total <= 0m) continue;
                Commit(app, consumed, owner);
                sol.Products.Add(app);
            }
            return sol;
        }

        /// <summary>
        /// Walks the filtered rules in priority order. An exclusive rule is only considered while
        /// nothing has been applied, and once it applies the pass ends without trying later rules.
        /// A basket rule only sees the product discounts applied before it in this order.
        /// </summary>
        private Solution PriorityOrderSolution(List<RuleState> states)
        {
            var consumed = new bool[_units.Count];
            var owner = new int?[_lines.Count];
            var sol = new Solution();
            foreach (var state in states)
            {
                if (state.Rule.Stacking == PromotionStacking.Exclusive)
                {
                    if (sol.Count > 0) continue;
                    if (state.Rule.Level == PromotionLevel.Line)
                    {
                        // Nothing has been committed at this point, so fresh arrays measure the
                        // rule on the whole basket.
                        var app = ApplyProduct(state, new bool[_units.Count], new int?[_lines.Count]);
                        if (app is null || app.Total <= 0m) continue;
                        sol.Products.Add(app);
                        return sol;
                    }
                    var basket = ApplyBasket(state, sol);
                    if (basket is null || basket.Amount <= 0m) continue;
                    sol.Baskets.Add(basket);
                    return sol;
                }

                if (state.Rule.Level == PromotionLevel.Line)
                {
                    var app = ApplyProduct(state, consumed, owner);
                    if (app is null || app.Total <= 0m) continue;
                    Commit(app, consumed, owner);
                    sol.Products.Add(app);
                }
                else if (sol.Baskets.Count < Math.Max(0, _opt.MaxBasketPromotions))
                {
                    // Stackable basket rules stop being added once MaxBasketPromotions of them
                    // have been taken. A negative limit allows none.
                    var basket = ApplyBasket(state, sol);
                    if (basket is not null && basket.Amount > 0m) sol.Baskets.Add(basket);
                }
            }
            return sol;
        }

        /// <summary>
        /// The new solution shares the product application objects; only the list is new.
        /// </summary>
        private static Solution CloneProducts(Solution s)
        {
            var clone = new Solution();
            clone.Products.AddRange(s.Products);
            return clone;
        }

        /// <summary>
        /// Adds up to MaxBasketPromotions basket rules one at a time. Each round takes the rule
        /// with the largest amount on top of what the solution already holds, with ties going to
        /// the higher priority. Each basket's base drops by the baskets added before it, so the
        /// choice is redone every round. The loop stops early when no rule adds anything.
        /// </summary>
        private void AddBaskets(Solution sol, List<RuleState> baskets)
        {
            for (var i = 0; i < Math.Max(0, _opt.MaxBasketPromotions); i++)
            {
                BasketApplication? best = null;
                foreach (var r in baskets)
                {
                    if (sol.Baskets.Any(x => ReferenceEquals(x.Rule, r))) continue;
                    var app = ApplyBasket(r, sol);
                    if (app is null || app.Amount <= 0m) continue;
                    if (best is null || app.Amount > best.Amount
                        || (app.Amount == best.Amount && r.Rule.Priority > best.Rule.Rule.Priority))
                        best = app;
                }
                if (best is null) return;
                sol.Baskets.Add(best);
            }
        }

        // --- Unit allocation --------------------------------------------

        private bool Available(RuleState r, Unit u, bool[] consumed, int?[] owner)
        {
            // A unit is usable when it is not yet claimed and has a positive base. Its line must
            // also have been added within the rule's schedule, and any manual discount must be
            // allowed. With one product promotion per line, no other rule may already own the
            // line.
            if (consumed[u.Index] || u.Base <= 0m) return false;
            if (!r.Schedule[u.Line]) return false;
            if (_lines[u.Line].Manual && !r.Rule.ApplyToManuallyDiscountedLines) return false;
            if (_opt.OneProductPromotionPerLine && owner[u.Line] is { } o && o != r.Order) return false;
            return true;
        }

        /// <summary>
        /// Highest base first. Ties go by unit index, which keeps results repeatable.
        /// </summary>
        private static IEnumerable<Unit> Expensive(IEnumerable<Unit> units) =>
            units.OrderByDescending(u => u.Base).ThenBy(u => u.Index);

        /// <summary>
        /// Lowest base first, used to pick the cheapest units as gifts.
        /// </summary>
        private static IEnumerable<Unit> Cheap(IEnumerable<Unit> units) =>
            units.OrderBy(u => u.Base).ThenBy(u => u.Index);

        /// <summary>
        /// Computes what one product rule would give on the units still available, without claiming
        /// them; Commit does the claiming. Returns null when the rule reaches no unit or has an
        /// unknown kind. Applications stop at MaxApplicationsPerOrder, and are unlimited when it is
        /// unset.
        /// </summary>
        private ProductApplication? ApplyProduct(RuleState r, bool[] consumed, int?[] owner)
        {
            var app = new ProductApplication { Rule = r };
            var max = r.Rule.MaxApplicationsPerOrder ?? int.MaxValue;

            switch (r.Rule.Kind)
            {
                case PromotionKind.ItemDiscount:
                    // Each available target unit is one application, taken most expensive first,
                    // so the application limit picks the dearest units. This kind also uses
                    // uncounted fractional units.
                    foreach (var unit in Expensive(_units.Where(u => r.Target[u.Line] && Available(r, u, consumed, owner))))
                    {
                        if (app.Applications >= max) break;
                        var discount = ItemReward(r.Rule.RewardKind, r.Rule.RewardValue, unit.Base, unit.Quantity);
                        // A unit with no discount is neither recorded nor counted as an
                        // application.
                        if (discount <= 0m) continue;
                        app.Items.Add(new Item(unit.Index, discount, false));
                        app.Applications++;
                    }
                    break;

                case PromotionKind.BuyXPayY:
                {
                    // Example: buy 3 pay 2 over bases 50, 40, 30, 20, 10, 5 forms the groups 50 40
                    // 30 and 20 10 5. The units 50, 40, 20 and 10 are paid, and 30 and 5 are free.
                    // Units short of a full group are left unused.
                    var pool = Expensive(_units.Where(u => u.Counted && r.Target[u.Line] && Available(r, u, consumed, owner))).ToList();
                    var group = r.Rule.BuyQuantity;
                    var freeSlots = group - r.Rule.PayQuantity;
                    for (var start = 0; start + group <= pool.Count && app.Applications < max; start += group)
                    {
                        var buysAndFrees = pool.Skip(start).Take(group).ToList();
                        // The first PayQuantity units of each group are recorded at zero, so they
                        // count as used. The cheaper units after them get their whole base off.
                        foreach (var u in buysAndFrees.Take(group - freeSlots))
                            app.Items.Add(new Item(u.Index, 0m, false));
                        foreach (var u in buysAndFrees.Skip(group - freeSlots))
                            app.Items.Add(new Item(u.Index, u.Base, false));
                        app.Applications++;
                    }
                    break;
                }

                case PromotionKind.NthItemDiscount:
                {
                    // Units are grouped in blocks of NthItem, dearest first. The last, cheapest
                    // unit of each block gets the reward and the others are recorded at zero.
                    // Example: NthItem 3 over 60, 50, 40, 30 forms one block in which 40 is
                    // rewarded, and 30 is left over.
                    var pool = Expensive(_units.Where(u => u.Counted && r.Target[u.Line] && Available(r, u, consumed, owner))).ToList();
                    var group = r.Rule.NthItem;
                    for (var start = 0; start + group <= pool.Count && app.Applications < max; start += group)
                    {
                        var block = pool.Skip(start).Take(group).ToList();
                        foreach (var u in block.Take(group - 1)) app.Items.Add(new Item(u.Index, 0m, false));
                        var cheapest = block[^1];
                        app.Items.Add(new Item(cheapest.Index,
                            ItemReward(r.Rule.RewardKind, r.Rule.RewardValue, cheapest.Base, 1m), false));
                        app.Applications++;
                    }
                    break;
                }

                case PromotionKind.Bundle:
                    ApplyBundle(r, consumed, owner, app, max);
                    break;

                case PromotionKind.BuyXGetY:
                    ApplyGift(r, consumed, owner, app, max, null);
                    break;

                default:
                    return null;
            }

            // Finalize applies the per-line and money ceilings before the total is used.
            if (app.Items.Count == 0) return null;
            Finalize(app);
            return app;
        }

        /// <summary>Percent input is a whole percentage (10 = %10).</summary>
        private static decimal ItemReward(PromotionRewardKind kind, decimal value, decimal baseAmount, decimal quantity)
        {
            // Amount and fixed-price rewards scale with quantity. Example: a 2.5 unit with base 40
            // and a fixed price of 10 per unit gets 40 minus 25, which is 15 off. The result is
            // clamped between zero and the base.
            var discount = kind switch
            {
                PromotionRewardKind.Percent => baseAmount * value / 100m,
                PromotionRewardKind.Amount => value * quantity,
                PromotionRewardKind.FixedPrice => baseAmount - value * quantity,
                _ => 0m
            };
            return Math.Clamp(discount, 0m, baseAmount);
        }

        /// <summary>
        /// Works on a copy of consumed, so the caller's array stays untouched, and units used by
        /// earlier bundle rounds are marked in the copy. Candidate counts for ordering the
        /// components are taken once, before the first round.
        /// </summary>
        private void ApplyBundle(RuleState r, bool[] consumed, int?[] owner, ProductApplication app, int max)
        {
            var local = (bool[])consumed.Clone();
            // Fewest candidates first so a scarce component is filled before a more
            // common one can use up the shared units.
            var components = r.Rule.Components
                .Select((c, i) => (Component: c, Index: i,
                    Candidates: _units.Count(u => u.Counted && r.Components[i][u.Line] && Available(r, u, local, owner))))
                .OrderBy(x => x.Candidates).ThenBy(x => x.Index).ToList();

            // Each round assembles one full bundle from the dearest remaining units of every
            // component. A component that cannot be filled ends the search.
            while (app.Applications < max)
            {
                var picked = new List<Unit>();
                var complete = true;
                foreach (var (component, index, _) in components)
                {
                    // A unit already picked for another component in this round is skipped, so one
                    // unit never fills two components.
                    var chosen = Expensive(_units.Where(u => u.Counted && r.Components[index][u.Line]
                        && !picked.Contains(u) && Available(r, u, local, owner)))
                        .Take(component.Quantity).ToList();
                    if (chosen.Count < component.Quantity) { complete = false; break; }
                    picked.AddRange(chosen);
                }
                if (!complete) break;

                // Example: picked units worth 70 and 50 with a fixed bundle price of 100 give a
                // reduction of 20, spread over the two units by their bases. A price at or above
                // the pool gives nothing and stops the loop.
                var pool = picked.Sum(u => u.Base);
                var reduction = r.Rule.RewardKind switch
                {
                    PromotionRewardKind.FixedPrice => pool - MoneyMath.Round(r.Rule.RewardValue),
                    PromotionRewardKind.Percent => MoneyMath.Percent(pool, r.Rule.RewardValue),
                    PromotionRewardKind.Amount => Math.Min(MoneyMath.Round(r.Rule.RewardValue), pool),
                    _ => 0m
                };
                reduction = MoneyMath.Round(Math.Clamp(reduction, 0m, pool));
                if (reduction <= 0m) break;

                var share = MoneyMath.AllocateByWeights(reduction, picked.Select(u => u.Base).ToList());
                for (var i = 0; i < picked.Count; i++)
                {
                    app.Items.Add(new Item(picked[i].Index, share[i], false));
                    local[picked[i].Index] = true;
                }
                app.Applications++;
            }
        }

        /// <summary>
        /// Like ApplyBundle, this works on a copy of consumed. Gifts are chosen first, cheapest
        /// first, and the buys are then the dearest target units not already taken as gifts.
        /// Example: buy 2 get 1 over three units at 30, 20 and 10, each matching both, takes 10 as
        /// the gift and 30 and 20 as buys.
        /// </summary>
        private void ApplyGift(RuleState r, bool[] consumed, int?[] owner, ProductApplication app, int max,
            List<GiftSuggestion>? suggestions)
        {
            var local = (bool[])consumed.Clone();
            var rule = r.Rule;
            while (app.Applications < max)
            {
                var gifts = Cheap(_units.Where(u => u.Counted && r.Gift[u.Line] && Available(r, u, local, owner)))
                                  .Take(rule.GiftQuantity).ToList();
                var buys = Expensive(_units.Where(u => u.Counted && r.Target[u.Line] && !gifts.Contains(u)
                                             && Available(r, u, local, owner)))
                                  .Take(rule.BuyQuantity).ToList();
                if (buys.Count < rule.BuyQuantity) break;
                // When the buys are present but the gifts are short, a fixed auto-add gift rule
                // records how many gift pieces are missing. This happens only when a suggestion
                // list is supplied.
                if (gifts.Count < rule.GiftQuantity)
                {
                    if (suggestions is not null && rule is not null && rule.GiftSelection == GiftSelection.FixedProduct
                        && rule.AutoAddGift && rule.GiftProductId is { } id)
                        suggestions.Add(new GiftSuggestion(rule.Id, rule.Name, id,
                            rule.GiftQuantity - gifts.Count));
                    break;
                }
                // Buy units carry no discount. Gift units lose their whole base and are flagged as
                // gifts.
                foreach (var u in buys) { app.Items.Add(new Item(u.Index, 0m, false)); local[u.Index] = true; }
                foreach (var u in gifts) { app.Items.Add(new Item(u.Index, u.Base, true)); local[u.Index] = true; }
                app.Applications++;
            }
        }

        /// <summary>Per-line allocation plus the two money ceilings.</summary>
        private void Finalize(ProductApplication app)
        {
            // Quantity counts every unit used, buy units included. Each line's discount is capped
            // at the line base and rounded.
            app.PerLine.Clear();
            foreach (var group in app.Items.GroupBy(i => _units[i.Unit].Line).OrderBy(g => g.Key))
            {
                var quantity = group.Sum(i => _units[i.Unit].Quantity);
                var gift = group.Where(i => i.Gift).Sum(i => _units[i.Unit].Quantity);
                var allocated = MoneyMath.Round(Math.Min(group.Sum(i => i.Discount), _lines[group.Key].BaseTotal));
                app.PerLine[group.Key] = (quantity, allocated, gift);
            }

            // The rule's own ceiling and the staff allowance are honoured together here.
            var maxTotal = Math.Min(app.Rule.Rule.MaxDiscountPerOrder ?? decimal.MaxValue, app.Rule.StaffRemaining);
            var total = app.PerLine.Values.Sum(v => v.Allocated);
            // When the rule total exceeds the lower of MaxDiscountPerOrder and the staff
            // allowance, the capped total is spread over the lines using their current allocations
            // as weights. A line whose share drops loses its gift quantity.
            if (total > maxTotal)
            {
                var keys = app.PerLine.Keys.OrderBy(k => k).ToList();
                var capped = MoneyMath.AllocateByWeights(MoneyMath.Round(maxTotal),
                    keys.Select(k => app.PerLine[k].Allocated).ToList());
                for (var i = 0; i < keys.Count; i++)
                {
                    var v = app.PerLine[keys[i]];
                    app.PerLine[keys[i]] = (v.Quantity, capped[i], capped[i] < v.Allocated ? 0m : v.Gift);
                }
                total = app.PerLine.Values.Sum(v => v.Allocated);
            }
            app.Total = total;
        }

        /// <summary>
        /// Claims every unit the application used and marks its lines as owned by the rule,
        /// including lines whose units got a zero discount.
        /// </summary>
        private void Commit(ProductApplication app, bool[] consumed, int?[] owner)
        {
            foreach (var i in app.Items)
            {
                consumed[i.Unit] = true;
                owner[_units[i.Unit].Line] = app.Rule.Order;
            }
        }

        // --- Basket application -----------------------------------------

        private decimal BasketBase(RuleState r, Solution sol)
        {
            // Sums, over non-complimentary target lines, each line's base less the product
            // discounts already on it, floored at zero per line. A locked line subtracts its
            // locked promotion amount; any other line subtracts the allocations of the solution's
            // product rules.
            var baseAmount = 0m;
            for (var i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i];
                if (line.Input.IsComplimentary || !r.Target[i]) continue;
                var other = line.Input.IsLocked ? line.Input.LockedPromotionAmount
                    : sol.Products.Sum(p => p.PerLine.TryGetValue(i, out var v) ? v.Allocated : 0m);
                // Example: a line base of 100 carrying 30 of product discounts adds 70.
                baseAmount += Math.Max(0m, line.BaseTotal - other);
            }
            // A stackable basket discount is computed on what product rules left, so
            // previously-stacked basket discounts are removed from the base.
            return baseAmount - sol.Baskets.Sum(b => b.Amount);
        }

        /// <summary>
        /// A manual order discount excludes rules that do not allow it. Example: a tier amount of
        /// 40 under a MaxDiscountPerOrder of 25 and a staff allowance of 30 yields 25.
        /// </summary>
        private BasketApplication? ApplyBasket(RuleState r, Solution sol)
        {
            if (_ctx.HasManualOrderDiscount && !r.Rule.AllowWithManualOrderDiscount) return null;
            var baseAmount = BasketBase(r, sol);
            var (tier, amount) = BasketTierFor(r.Rule, baseAmount);
            if (tier is null) return null;

            var staffRemaining = r.StaffRemaining;
            var ceiling = Math.Min(r.Rule.MaxDiscountPerOrder ?? decimal.MaxValue, staffRemaining);
            amount = MoneyMath.Round(Math.Min(amount, ceiling));
            return amount > 0m ? new BasketApplication { Rule = r, Amount = amount } : null;
        }

        /// <summary>
        /// Hints tell how much more the basket needs to reach the next tier of a basket rule.
        /// None are given when only exclusive basket rules were applied.
        /// </summary>
        private void CollectBasketHints(Solution best, List<RuleState> baskets, List<PromotionHint> hints)
        {
            // No hint is given when every applied basket rule is exclusive. When an exclusive
            // product rule is applied, only stackable basket rules get hints.
            if (best.Baskets.Count > 0 && best.Baskets.All(b => b.Rule.Rule.Stacking == PromotionStacking.Exclusive))
                return;
            foreach (var b in baskets.Where(b => b.Rule.Stacking == PromotionStacking.Stackable || best.Count == 0))
            {
                if (_ctx.HasManualOrderDiscount && !b.Rule.AllowWithManualOrderDiscount) continue;
                var current = best.Baskets.FirstOrDefault(x => ReferenceEquals(x.Rule, b));
                // The rule's own basket amount is left out, so the base is the one the rule itself
                // would be measured on.
                var without = new Solution();
                without.Products.AddRange(best.Products);
                without.Baskets.AddRange(best.Baskets.Where(x => !ReferenceEquals(x.Rule, b)));
                var baseAmount = BasketBase(b, without);
                var target = b.Rule.Tiers.Where(t => t.Threshold > baseAmount)
                    .OrderBy(t => t.Threshold).FirstOrDefault();
                if (target is null) continue;
                // A rule that is not yet applied gets no hint once the basket slots are full. At
                // least one slot is assumed, even with a zero limit.
                if (current is null && best.Baskets.Count >= Math.Max(1, _opt.MaxBasketPromotions))
                    continue;
                // Example: a base of 180 below a tier at 200 needs 20 more. The message shows that
                // amount, the tier's reward and the rule name, with amounts formatted in TRY.
                var needed = MoneyMath.Round(target.Threshold - baseAmount);
                var reward = target.Kind == PromotionRewardKind.Percent
                    ? $"%{target.Value:0.##} indirim"
                    : $"{MoneyMath.Format(target.Value, "TRY")} indirim";
                hints.Add(new PromotionHint(b.Rule.Id, b.Rule.Name,
                    $"{MoneyMath.Format(needed, "TRY")} daha: {reward} ({b.Rule.Name})", needed));
            }
        }

        // --- Gifts and hints --------------------------------------------

        private List<GiftSuggestion> GiftSuggestions(Solution best, List<RuleState> product)
        {
            // Replays the chosen products' claims on fresh arrays, then runs each fixed-product
            // auto-add gift rule once more on the units that are left. ApplyGift only emits a
            // suggestion when the buy units are there but the gift pieces are not. The application
            // built here is discarded.
            var suggestions = new List<GiftSuggestion>();
            // Under an exclusive application only a rule that is itself applied may
            // suggest a gift: any other gift would be taken away by the exclusivity.
            var exclusiveApplied = best.Products.Any(p => p.Rule.Rule.Stacking == PromotionStacking.Exclusive)
                || best.Baskets.Any(b => b.Rule.Rule.Stacking == PromotionStacking.Exclusive);
            var consumed = new bool[_units.Count];
            var owner = new int?[_lines.Count];
            foreach (var app in best.Products) Commit(app, consumed, owner);

            foreach (var state in product.Where(p =>
                p.Rule.Kind == PromotionKind.BuyXGetY
                && p.Rule.GiftSelection == GiftSelection.FixedProduct
                && p.Rule.AutoAddGift))
            {
                if (exclusiveApplied && !best.Products.Any(p => ReferenceEquals(p.Rule, state)))
                    continue;
                var applied = best.Products.FirstOrDefault(p => ReferenceEquals(p.Rule, state))?.Applications ?? 0;
                // Capacity is what the application limit still allows after the applications
                // already in the solution.
                var capacity = (state.Rule.MaxApplicationsPerOrder ?? int.MaxValue) - applied;
                if (capacity <= 0) continue;
                var app = new ProductApplication { Rule = state };
                var list = new List<GiftSuggestion>();
                ApplyGift(state, consumed, owner, app, capacity, list);
                suggestions.AddRange(list);
            }
            return suggestions;
        }

        // --- Assembly ---------------------------------------------------

        private PromotionEvaluation Build(Solution best, List<GiftSuggestion> suggestions, List<PromotionHint> hints)
        {
            // Product results are listed by priority, then Order, followed by basket results.
            // Per-line entries collect every product rule that left a discount or a gift on a
            // line.
            var applied = new List<AppliedPromotion>();
            var byLine = new Dictionary<int, List<(RuleState Rule, decimal Allocated, decimal Gift)>>();

            foreach (var app in best.Products.OrderByDescending(p => p.Rule.Rule.Priority).ThenBy(p => p.Rule.Order))
            {
                var lines = app.PerLine.OrderBy(kv => kv.Key)
                    .Select(kv => new AffectedLine(_lines[kv.Key].Input.LineId, kv.Value.Quantity,
                        kv.Value.Allocated, kv.Value.Gift)).ToList();
                applied.Add(new AppliedPromotion(app.Rule.Rule.Id, app.Rule.Rule.Name, app.Rule.Rule.DisplayLabel,
                    app.Rule.Rule.Kind, PromotionLevel.Line, app.Total, app.Applications, lines,
                    app.Rule.Rule.RequiresCoupon ? _ctx.CouponCode : null));
                foreach (var (key, v) in app.PerLine)
                {
                    // Lines that served only as paid or qualifying units do not appear in the
                    // per-line results.
                    if (v.Allocated <= 0m && v.Gift <= 0m) continue;
                    if (!byLine.TryGetValue(key, out var list))
                        byLine[key] = list = [];
                    list.Add((app.Rule, v.Allocated, v.Gift));
                }
            }

            decimal basketAmount = 0m;
            Guid? basketId = null;
            string? basketLabels = null;
            // Basket amounts are summed into one order discount. The id kept is the first basket
            // rule's, and the labels are joined in solution order.
            foreach (var app in best.Baskets)
            {
                basketAmount += app.Amount;
                basketId ??= app.Rule.Rule.Id;
                basketLabels = basketLabels is null ? app.Rule.Rule.DisplayLabel
                    : basketLabels + " + " + app.Rule.Rule.DisplayLabel;
                applied.Add(new AppliedPromotion(app.Rule.Rule.Id, app.Rule.Rule.Name, app.Rule.Rule.DisplayLabel,
                    app.Rule.Rule.Kind, PromotionLevel.Basket, app.Amount, 1, [],
                    app.Rule.Rule.RequiresCoupon ? _ctx.CouponCode : null));
            }

            var linePromotions = byLine.OrderBy(kv => kv.Key).Select(kv =>
            {
                var v = kv.Value;
                // The combined discount on a line never exceeds its base. The line is credited to
                // the first contributing rule, which is the highest-priority one.
                var allocated = Math.Min(v.Sum(x => x.Allocated), _lines[kv.Key].BaseTotal);
                var label = string.Join(" + ", v.Select(x => x.Rule.Rule.DisplayLabel).Distinct());
                return new LinePromotion(_lines[kv.Key].Input.LineId, v[0].Rule.Rule.Id, label,
                    MoneyMath.Round(allocated), v.Sum(x => x.Gift));
            }).ToList();

            return new PromotionEvaluation(applied, linePromotions, MoneyMath.Round(basketAmount),
                basketId, basketLabels, suggestions, hints);
        }

        /// <summary>
        /// Orders candidates best first: larger total, then higher priority sum, then fewer
        /// applications, then ordinal key so the result is fixed. Nulls sort last.
        /// </summary>
        private sealed class SolutionComparer : IComparer<Solution>
        {
            public static readonly SolutionComparer Instance = new();
            public int Compare(Solution? x, Solution? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x is null) return 1;
                if (y is null) return -1;
                var amount = y.Total.CompareTo(x.Total);
                if (amount != 0) return amount;
                amount = y.PrioritySum.CompareTo(x.PrioritySum);
                if (amount != 0) return amount;
                amount = x.Count.CompareTo(y.Count);
                return amount == 0 ? string.CompareOrdinal(x.Key, y.Key) : amount;
            }
        }
    }
}
