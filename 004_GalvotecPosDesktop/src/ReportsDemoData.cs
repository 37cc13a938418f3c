/*
 * Builds a reproducible fake restaurant history for the executive reports, then answers filtered
 * queries over it in memory. Create draws every random value from one Random seeded by its seed
 * argument, held in a GenerationState passed by ref to PickProduct. It first builds about fourteen
 * months of orders, then builds cash sessions from the non-cancelled orders of the last 93 days.
 * Orders must be generated first: the session draws continue the same random sequence, and the
 * session sales totals are sums over those orders. FilteredOrders, ScopedOrders, LineShare and
 * BuildSlice then cut the fixed order list by date, area, user, payment, hour and category, and
 * SharePercentages turns aggregated amounts into one-decimal percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop;

/// <summary>
/// Plausible, randomised history for the Executive reporting view — a busy restaurant with about fourteen months of orders.
/// Generated from a seed so the same inputs always give the same history, then re-filtered locally.
/// </summary>
internal sealed partial class ReportsDemoData
{
    public required DateOnly Today { get; init; }

    /// <summary>
    /// Create always sets this to 5, whatever hour it was given.
    /// </summary>
    public required int DayStartHour { get; init; }

    public required string Currency { get; init; }

    public required string BusinessName { get; init; }

    /// <summary>Products by id (the <c>Products(...)</c> method is the product report).</summary>
    public required IReadOnlyDictionary<Guid, DemoProduct> ProductsById { get; init; }

    public required IReadOnlyDictionary<Guid, string> Categories { get; init; }

    public required IReadOnlyDictionary<Guid, string> Users { get; init; }

    public required IReadOnlyDictionary<Guid, string> Areas { get; init; }

    public required IReadOnlyList<DemoTable> Tables { get; init; }

    /// <summary>
    /// Holds cancelled orders too; FilteredOrders drops them, ScopedOrders keeps them.
    /// </summary>
    public required IReadOnlyList<DemoOrder> Orders { get; init; }

    /// <summary>
    /// One session per day over the last 93 days, in date order; only today's session is left
    /// without a count or close time.
    /// </summary>
    public required List<DemoCashSession> Sessions { get; init; }

    /// <summary>Fabrique l'historique : 425 jours de commandes jusqu'à <paramref name="today"/> (sans les heures à venir du jour même) et les sessions de caisse des 92 derniers jours.</summary>
    public static ReportsDemoData Create(DateOnly today, int currentHour, string currency, string businessName, IReadOnlyList<DemoProduct> all, IReadOnlyDictionary<Guid, string> categories, IReadOnlyList<(Guid Id, string Name, bool IsServer, bool IsCashier)> users, IReadOnlyDictionary<Guid, string> areas, IReadOnlyList<DemoTable> tables, int seed = 1012)
    {
        GenerationState state = default;
        state.Rng = new Random(seed);
        // When no user is flagged as a server, the first user stands in, so users must hold at
        // least one entry or the indexing throws.
        List<Guid> servers = users.Where(u => u.IsServer).Select(u => u.Id).DefaultIfEmpty(users[0].Id).ToList();
        List<Guid> cashiers = users.Where(u => u.IsCashier).Select(u => u.Id).DefaultIfEmpty(users[0].Id).ToList();
        state.sellable = all.Where(p => p.Price > 0m).ToList();
        // Weight falls with list position: the first sellable product gets 1/1.5^0.85 ≈ 0.71, the
        // second 1/2.5^0.85 ≈ 0.46, so earlier products carry more weight.
        state.weights = state.sellable.Select((_, i) => 1.0 / Math.Pow(i + 1.5, 0.85)).ToArray();
        state.weightSum = state.weights.Sum();
        DateOnly start = today.AddDays(-425);
        List<DemoOrder> orders = new List<DemoOrder>();
        double[] weekdayFactors = new double[7] { 0.8, 0.85, 0.9, 0.95, 1.25, 1.5, 1.3 };
        // Hourly order weights summing to 115, with peaks at 13h and 19h; hours 0–7 have weight
        // zero and are never drawn.
        int[] hourWeights = new int[24]
        {
            0, 0, 0, 0, 0, 0, 0, 0, 1, 2,
            3, 6, 12, 14, 9, 5, 4, 6, 10, 14,
            13, 9, 5, 2
        };
        int hourWeightSum = hourWeights.Sum();
        for (DateOnly day = start; day <= today; day = day.AddDays(1))
        {
            int weekday = ReportPeriods.Weekday(day);
            // Grows linearly from 0.85 on the first day to 1.10 on today.
            double growth = 0.85 + 0.25 * (double)(day.DayNumber - start.DayNumber) / 425.0;
            // Seasonal swing of ±12%, highest around day-of-year 191 and lowest around day-of-year
            // 9.
            double season = 1.0 + 0.12 * Math.Sin((double)(day.DayOfYear - 100) / 365.0 * 2.0 * Math.PI);
            // Example: weekday factor 1.5, growth 1.0, season 1.0 and a jitter of exactly 1.0 give
            // round(42 × 1.5) = 63 orders; the jitter ranges from 0.9 to 1.1.
            int orderCount = (int)Math.Round(42.0 * weekdayFactors[weekday] * growth * season * (0.9 + state.Rng.NextDouble() * 0.2));
            for (int j = 0; j < orderCount; j++)
            {
                // Weighted pick: a draw in 0..114 is reduced by each hour's weight until it goes
                // negative. A draw of 0 passes hours 0–7 unchanged and stops at hour 8.
                int pick = state.Rng.Next(hourWeightSum);
                int hour = 0;
                for (; hour < 24; hour++)
                {
                    pick -= hourWeights[hour];
                    if (pick < 0)
                    {
                        break;
                    }
                }
                // Today's orders after the current hour are dropped, so today only has orders up
                // to the current hour.
                if (day == today && hour > currentHour)
                {
                    continue;
                }
                DateTime when = day.ToDateTime(new TimeOnly(hour, state.Rng.Next(60)));
                double kind = state.Rng.NextDouble();
                DemoOrder order = new DemoOrder
                {
                    Date = day,
                    ClosedAt = when,
                    UserId = servers[state.Rng.Next(servers.Count)],
                    Covers = 1 + state.Rng.Next(4)
                };
                // About 60% of orders are dine-in, but only when tables exist; without tables
                // every draw below 0.85 becomes a quick sale.
                if (kind < 0.6 && tables.Count > 0)
                {
                    // Raising the uniform draw to 1.4 skews the pick toward the front of the table
                    // list; since the draw is below 1, the index stays below tables.Count.
                    DemoTable table = tables[(int)Math.Floor(Math.Pow(state.Rng.NextDouble(), 1.4) * tables.Count)];
                    order.Type = OrderType.DineIn;
                    order.TableId = table.Id;
                    order.AreaId = table.AreaId;
                    // Dine-in tables stay open 25–94 minutes before closing; other orders below
                    // are open 5–29 minutes.
                    order.OpenedAt = when.AddMinutes(-(25 + state.Rng.Next(70)));
                    // For about 60% of dine-in orders a cashier closes the order; otherwise the
                    // serving user is recorded as cashier.
                    order.CashierId = ((state.Rng.NextDouble() < 0.6) ? cashiers[state.Rng.Next(cashiers.Count)] : order.UserId);
                }
                else
                {
                    order.Type = ((kind < 0.85) ? OrderType.QuickSale : ((kind < 0.93) ? OrderType.Delivery : OrderType.TakeAway));
                    order.OpenedAt = when.AddMinutes(-(5 + state.Rng.Next(25)));
                    order.CashierId = cashiers[state.Rng.Next(cashiers.Count)];
                    order.Covers = 1;
                }
                double payment = state.Rng.NextDouble();
                // Take-away (pickup) orders are always paid through the channel; the rest split roughly
                // 55% card, 35% cash, 7% meal card, 3% on account.
                order.Payment = ((order.Type == OrderType.TakeAway) ? PaymentType.ChannelPayment : ((payment < 0.55) ? PaymentType.CreditCard : ((payment < 0.9) ? PaymentType.Cash : ((payment < 0.97) ? PaymentType.MealCard : PaymentType.OnAccount))));
                // Dine-in orders get 1–4 lines, other types 1–3.
                int lineCount = 1 + state.Rng.Next((order.Type == OrderType.DineIn) ? 4 : 3);
                for (int l = 0; l < lineCount; l++)
                {
                    DemoProduct product = PickProduct(ref state);
                    decimal quantity = ((state.Rng.NextDouble() < 0.75) ? 1m : 2m);
                    decimal total = product.Price * quantity;
                    bool offered = state.Rng.NextDouble() < 0.02;
                    // About 2% of lines are offered and fully discounted; about 3% of the
                    // remainder get 10% off. For example, a 12.50 line becomes 1.25 off.
                    decimal discount = (offered ? total : ((state.Rng.NextDouble() < 0.03) ? Math.Round(total * 0.1m, 2) : 0m));
                    order.Items.Add(new DemoOrderItem(product.Id, quantity, total, discount, offered, product.Vat));
                }
                order.SentItems = ((order.Type == OrderType.DineIn || state.Rng.NextDouble() < 0.5) ? order.Items.Count : 0);
                order.Subtotal = order.Items.Sum((DemoOrderItem x) => x.Total);
                if (state.Rng.NextDouble() < 0.04)
                {
                    // About 4% of orders get a 5% or 10% order-level discount on the subtotal,
                    // stored apart from line discounts and subtracted below.
                    order.Discount = Math.Round(order.Subtotal * ((state.Rng.NextDouble() < 0.5) ? 0.05m : 0.1m), 2);
                }
                order.Total = order.Subtotal - order.Discount;
                // About 1.5% of orders are cancelled; they stay in Orders with their totals.
                order.Cancelled = state.Rng.NextDouble() < 0.015;
                if (state.Rng.NextDouble() < 0.03)
                {
                    order.VoidedLines = 1;
                    // The voided amount is the price of a separately drawn product, unrelated to
                    // the order's lines.
                    order.VoidedAmount = PickProduct(ref state).Price;
                }
                orders.Add(order);
            }
        }
        Dictionary<Guid, string> userNames = users.ToDictionary(u => u.Id, u => u.Name);
        List<DemoCashSession> sessions = new List<DemoCashSession>();
        List<Guid> sessionCashiers = ((cashiers.Count > 0) ? cashiers : new List<Guid>(1)
        {
            users[0].Id
        });
        // Cancelled orders are left out here, so session sales only count orders that went
        // through.
        Dictionary<DateOnly, List<DemoOrder>> ordersByDay = (from o in orders
            where !o.Cancelled
            group o by o.Date).ToDictionary((IGrouping<DateOnly, DemoOrder> g) => g.Key, (IGrouping<DateOnly, DemoOrder> g) => g.ToList());
        DayState dayState = default;
        // Runs from 92 days before today through today inclusive, 93 sessions in all.
        for (dayState.Date = today.AddDays(-92); dayState.Date <= today; dayState.Date = dayState.Date.AddDays(1))
        {
            // Rotates cashiers by the day's DayNumber, so a given date always gets the same
            // cashier.
            Guid cashierId = sessionCashiers[dayState.Date.DayNumber % sessionCashiers.Count];
            List<DemoOrder> dayOrders = ordersByDay.GetValueOrDefault(dayState.Date) ?? new List<DemoOrder>();
            SessionState sessionState = default;
            sessionState.Session = new DemoCashSession
            {
                Date = dayState.Date,
                UserId = cashierId,
                UserName = userNames[cashierId],
                OpenedAt = dayState.Date.ToDateTime(new TimeOnly(8, 45)),
                OpeningFloat = 500m,
                CashSales = dayOrders.Where((DemoOrder o) => o.Payment == PaymentType.Cash).Sum((DemoOrder o) => o.Total),
                CardSales = dayOrders.Where((DemoOrder o) => o.Payment == PaymentType.CreditCard).Sum((DemoOrder o) => o.Total),
                OtherSales = dayOrders.Where((DemoOrder o) => o.Payment != PaymentType.Cash && o.Payment != PaymentType.CreditCard).Sum((DemoOrder o) => o.Total)
            };
            if (state.Rng.NextDouble() < 0.3)
            {
                AddMovement(CashMovementType.In, 100m, "Fonds complémentaire", 10, false, ref dayState, ref sessionState);
            }
            if (state.Rng.NextDouble() < 0.4)
            {
                AddMovement(CashMovementType.Out, 50 + state.Rng.Next(10) * 25, "SuperDrinks", 15, false, ref dayState, ref sessionState);
            }
            // Every ninth calendar day, chosen by DayNumber rather than by random draw.
            if (dayState.Date.DayNumber % 9 == 0)
            {
                AddMovement(CashMovementType.In, 150m, "Maintenance agencement caisse", 13, true, ref dayState, ref sessionState);
            }
            // Today's session gets no count, closer or close time, so it stays open.
            if (dayState.Date < today)
            {
                double gapDraw = state.Rng.NextDouble();
                // Gap draw: 60% no gap, 20% short by 1–24, 10% over by 5–39, 10% short by 55–129
                // (upper bounds of Next are exclusive).
                decimal gap = ((gapDraw < 0.6) ? 0m : ((decimal)((gapDraw < 0.8) ? (-state.Rng.Next(1, 25)) : ((gapDraw < 0.9) ? state.Rng.Next(5, 40) : (-state.Rng.Next(55, 130))))));
                decimal counted = sessionState.Session.Expected + gap;
                sessionState.Session.CountedAmount = counted;
                sessionState.Session.ClosedById = cashierId;
                sessionState.Session.ClosedByName = sessionState.Session.UserName;
                sessionState.Session.ClosedAt = dayState.Date.ToDateTime(new TimeOnly(23, 40));
                // Only the large shortfall branch produces a gap below −50, so only those days get
                // a note.
                if (gap < -50m)
                {
                    sessionState.Session.Note = "Écart non justifié.";
                }
                decimal rest = counted;
                decimal[] denominations = new decimal[12]
                {
                    200m,
                    100m,
                    50m,
                    20m,
                    10m,
                    5m,
                    1m,
                    0.5m,
                    0.25m,
                    0.1m,
                    0.05m,
                    0.01m
                };
                // Greedy breakdown from the largest denomination down. Example: 1287.35 gives
                // 6×200, 1×50, 1×20, 1×10, 1×5, 2×1, 1×0.25 and 1×0.1. A zero or negative count
                // yields no lines.
                foreach (decimal denomination in denominations)
                {
                    int pieces = (int)Math.Floor(rest / denomination);
                    if (pieces > 0)
                    {
                        sessionState.Session.CountLines.Add(new CashCountLineDto(denomination, pieces, Math.Round(denomination * (decimal)pieces, 2)));
                        rest -= denomination * (decimal)pieces;
                    }
                }
            }
            sessions.Add(sessionState.Session);
        }
        return new ReportsDemoData
        {
            Today = today,
            DayStartHour = 5,
            Currency = currency,
            BusinessName = businessName,
            ProductsById = all.ToDictionary(p => p.Id),
            Categories = categories,
            Users = userNames,
            Areas = areas,
            Tables = tables,
            Orders = orders,
            Sessions = sessions
        };
    }

    private static decimal Round2(decimal value)
    {
        // Away-from-zero rounding, unlike the default banker's rounding used by the Math.Round
        // calls in Create.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal Round1(decimal value)
    {
        return Math.Round(value, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>Répartition « plus grand reste » (en dixièmes de point, pour des parts affichées en % à une décimale) d'une grandeur agrégée sur N lignes. Les parts affichées somment exactement 100. Somme nulle ou négative → des parts nulles.</summary>
    public static decimal[] SharePercentages(IReadOnlyList<decimal> values)
    {
        // Example: values 1, 1, 1 give 33.333…% each, floored to 333 tenths (999 in total). The
        // single missing tenth goes to the largest remainder, with ties by index, giving 33.4,
        // 33.3, 33.3.
        decimal total = values.Sum();
        if (values.Count == 0 || total <= 0m)
        {
            // Empty input gives an empty array; a zero or negative total gives one zero per value.
            return new decimal[values.Count];
        }
        List<decimal> raw = values.Select((decimal v) => v / total * 100m).ToList();
        decimal[] tenths = raw.Select((decimal r) => Math.Floor(r * 10m)).ToArray();
        long remaining = (long)(1000m - tenths.Sum());
        // Ranks rows by the fraction lost in flooring, largest first, ties broken by original
        // position so the result is deterministic.
        int[] order = Enumerable.Range(0, raw.Count)
            .OrderByDescending((int i) => raw[i] * 10m - tenths[i])
            .ThenBy((int i) => i)
            .ToArray();
        for (int j = 0; j < order.Length; j++)
        {
            if (remaining <= 0)
            {
                break;
            }
            tenths[order[j]]++;
            remaining--;
        }
        return tenths.Select((decimal t) => t / 10m).ToArray();
    }

    private bool InCategory(DemoOrderItem item, Guid? categoryId)
    {
        // Without a category filter every line matches; with one, a line whose product id is not
        // in ProductsById never matches.
        if (categoryId.HasValue)
        {
            if (this.ProductsById.TryGetValue(item.ProductId, out DemoProduct? product))
            {
                Guid productCategoryId = product.CategoryId;
                Guid? wanted = categoryId;
                if (!wanted.HasValue)
                {
                    return false;
                }
                return productCategoryId == wanted.GetValueOrDefault();
            }
            return false;
        }
        return true;
    }

    public IEnumerable<DemoOrder> FilteredOrders(ExecReportFilter f, DateOnly from, DateOnly to)
    {
        // A category filter keeps the whole order when any one of its lines is in that category;
        // the other lines stay in the order.
        return this.Orders.Where((DemoOrder p) => !p.Cancelled && p.Date >= from && p.Date <= to
                                                  && (!f.AreaId.HasValue || p.AreaId == f.AreaId)
                                                  && (!f.UserId.HasValue || p.UserId == f.UserId)
                                                  && (!f.PaymentType.HasValue || p.Payment == f.PaymentType)
                                                  && ReportPeriods.HourInRange(p.ClosedAt.Hour, f.FromHour, f.ToHour)
                                                  && (!f.CategoryId.HasValue ||
                                                      p.Items.Any((DemoOrderItem l) => this.InCategory(l, f.CategoryId))));
    }

    private IEnumerable<DemoOrder> ScopedOrders(ExecReportFilter f, DateOnly from, DateOnly to)
    {
        // Keeps cancelled orders and applies only the date, area and user filters, ignoring
        // payment, hours and category.
        return this.Orders.Where((DemoOrder p) =>
            p.Date >= from && p.Date <= to && (!f.AreaId.HasValue || p.AreaId == f.AreaId) &&
            (!f.UserId.HasValue || p.UserId == f.UserId));
    }

    /// <summary>Part d'une ligne : prorata du total de la commande, remise de commande comprise.</summary>
    private static decimal LineShare(DemoOrder order, DemoOrderItem item)
    {
        // A zero subtotal returns 0, which also keeps the division below from dividing by zero.
        if (!(order.Subtotal > 0m))
        {
            return 0m;
        }
        // Example: a 20 line in an order with subtotal 50 and total 45 gets 20 × 45 / 50 = 18.
        return item.Total * order.Total / order.Subtotal;
    }

    private DemoReportSlice BuildSlice(ExecReportFilter filter, DateOnly from, DateOnly to)
    {
        SliceScope scope = new SliceScope();
        scope.Owner = this;
        scope.Filter = filter;
        List<DemoOrder> list = this.FilteredOrders(scope.Filter, from, to).ToList();
        List<(DemoOrder, DemoOrderItem)> items = list.SelectMany(scope.ExpandItems).ToList();
        // Without a category filter, sales are the plain sum of order totals. With one, they are
        // the prorated LineShare of each expanded line, rounded to two decimals, so order
        // discounts are spread across lines.
        decimal salesAmount = ((!scope.Filter.CategoryId.HasValue) ? list.Sum((DemoOrder v) => v.Total) : Round2(items.Sum(((DemoOrder Order, DemoOrderItem Item) x) => LineShare(x.Order, x.Item))));
        // Groups the expanded lines by product id and passes each group to scope.ToProductSales,
        // one entry per product.
        List<DemoProductSales> products = items.GroupBy(((DemoOrder Order, DemoOrderItem Item) x) => x.Item.ProductId)
            .Select(scope.ToProductSales).ToList();
        return new DemoReportSlice
        {
            Orders = list,
            CategoryId = scope.Filter.CategoryId,
            SalesAmount = salesAmount,
            Products = products
        };
    }
}
