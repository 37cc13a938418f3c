/*
 * Builds executive dashboard figures for a business-date range from completed customer orders:
 * headline KPIs against a comparison window, a revenue time series, category rows and product
 * rows. Each public method asks the injected cache for a result and passes a delegate that
 * computes it on a miss. The compute paths share LoadSalesAsync, which turns POS and KellnerApp
 * order lines into per-product aggregates, and the KPI path adds cash facts from LoadCashAsync.
 * All queries run one after another on the same db context, and cost-related columns depend on the
 * access settings read for each request.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Executive-Dashboard-Berichte über einem Zeitraum (Sales-Today-Stil: Orders nach
/// Business-Date, Status=Completed, Kasse/KellnerApp). Bleiben Clock-Out-Abende
/// unberücksichtigt wie im Sales Today.
/// </summary>
public sealed partial class ExecReportService(PosDbContext db, IExecAggregationCache execCache)
{
    // ── Geteilte Teildaten eines Zeitraums ──────────────────────────────────

    private async Task<IReadOnlyList<ExecSalesData.ProductAgg>> LoadSalesAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Both date bounds are inclusive, and only orders from the POS or the KellnerApp count;
        // lines are materialised here and aggregated in memory.
        var lines = await db.Orders
            .Where(o => o.Kind == OrderKind.CustomerOrder && o.Status == OrderStatus.Completed
                        && o.BusinessDate >= from && o.BusinessDate <= to
                        && (o.Origin == OrderOrigin.Pos || o.Origin == OrderOrigin.KellnerApp))
            .SelectMany(o => o.Lines)
            .Select(l => new { l.ProductId, l.ProductName, l.Qty, l.Status, l.Origin,
                               l.LineTotal, l.DiscountAmount, l.Cost })
            .ToListAsync(ct);

        // includeComp: false is passed to the aggregation, which gives every period report the
        // same per-product basis.
        return [.. ExecSalesData.Aggregate(lines.Select(l => new ExecSalesData.SaleLine(
            l.ProductId, l.ProductName, l.Qty, l.Status, l.Origin, l.LineTotal,
            l.DiscountAmount, l.Cost)), includeComp: false)];
    }

    private async Task<ExecCashFacts> LoadCashAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Tips and cash handling are two signed account views that are merged into one value for
        // ExecCashFacts further down.
        var tips = ExecCalcHelper.MinusAccount(await ExecCalcHelper.MoveLinesAsync(db, from, to, ct));
        var cashHandling = ExecCalcHelper.MinusAccount(
            await ExecCalcHelper.PaymentMovesAsync(db, from, to, PaymentMethod.Cash, ct));

        // Kartensperre-Deltas (Kellner-/Kassierer-Billing-Modell):
        // KM_CARD_BILLING_TOGGLE+1 = Annullierung/Rückgabe zahlpflichtig, KM_*_DISABLED+1 =
        // Rückgabe vollständig gesperrt (Storno/Void); 0 = normale Sperre → kein Delta.
        var deltaSnaps = await db.OrderSnapshots.AsNoTracking()
            .Where(s => s.Kind == SnapshotKind.KellnerMode
                        && s.Order!.BusinessDate >= from && s.Order.BusinessDate <= to
                        && (s.Action == SnapshotAction.TOGGLE_ENTRY || s.Action == SnapshotAction.DISABLE_ENTRY)
                        && (s.Action == SnapshotAction.TOGGLE_ENTRY
                            ? s.ValueBefore == ControlMarkers.CardBillingToggleMinus
                            : s.ValueBefore == ControlMarkers.CardDisabledMinus))
            .Select(s => new { s.Action, s.OccurredAt, s.OrderId, s.Order })
            .ToListAsync(ct);
        // Orders with a billing-toggle delta and orders with a fully disabled return are collected
        // in separate sections, so the KPIs can show each one on its own.
        var cardTogglePlus = new ExecMoney.Section();
        var cardDisabledPlus = new ExecMoney.Section();
        // Each snapshot adds its order's full total once, so an order with several matching
        // snapshots is counted several times.
        foreach (var s in deltaSnaps)
        {
            (s.Action == SnapshotAction.TOGGLE_ENTRY ? cardTogglePlus : cardDisabledPlus).Add(
                s.Order!.Total, s.OccurredAt, s.Order.BusinessDate, s.Order.ClosedAt,
                s.Order.Number, s.Order.ServedByUserId, s.Order.PrimaryWaiterUserId,
                null, null, s.OrderId, ExecMoneyKind.Revenue);
        }

        // The arguments are the merged tips and cash handling, short/over lines, the two card
        // sections, and the closing shortfall summed from shift summaries.
        return new ExecCashFacts(ExecCalcHelper.Merge(tips, cashHandling),
            ExecCalcHelper.MinusAccount(await ExecCalcHelper.ShortOverLinesAsync(db, from, to, ct)),
            cardTogglePlus, cardDisabledPlus, ExecCalcHelper.CloseShortTotal(await ExecCalcHelper.ShiftSummariesAsync(db, from, to, ct)));
    }

    private async Task<ExecPeriodData> LoadPeriodAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        var aggs = await LoadSalesAsync(from, to, ct);
        var kpi = ExecCalcHelper.Kpis(aggs, await LoadCashAsync(from, to, ct));
        return new ExecPeriodData(aggs, kpi);
    }

    // ── KPIs mit Vorjahr + Luftnummer-Block ─────────────────────────────────

    public Task<PeriodKpisDto> GetKpisAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => execCache.GetOrComputeAsync(from, to,
            ct2 => GetKpisAsync(from, to, ExecCalcHelper.LastYear(from, to), ct2), ct);

    /// <summary>
    /// Turns a compare-window mode into concrete dates and delegates to the private overload. This
    /// path has no cache wrapper of its own beyond the one inside that overload.
    /// </summary>
    public async Task<PeriodKpisDto> GetKpisAsync(DateOnly from, DateOnly to,
        ExecCompareWindowMode compareWindow, CancellationToken ct)
    {
        var (prevFrom, prevTo) = ExecCalcHelper.CompareWindow(from, to, compareWindow);
        return await GetKpisAsync(from, to, (prevFrom, prevTo), ct);
    }

    /// <summary>
    /// The comparison window is given as explicit dates, so the public overloads can supply a
    /// last-year window or a chosen one.
    /// </summary>
    private async Task<PeriodKpisDto> GetKpisAsync(DateOnly from, DateOnly to,
        (DateOnly From, DateOnly To) compareWindow, CancellationToken ct)
    {
        var (prevFrom, prevTo) = (compareWindow.From, compareWindow.To);
        // Access is read outside the cached delegate, so the cost level and the voucher visibility
        // follow the current settings even when the figures come from the cache.
        var access = await ExecCalcHelper.GetAccessAsync(db, ct);
        // The cache entry holds both periods and the hidden block, and it is keyed by from, to and
        // the comparison window.
        var (cur, prev, hidden) = await execCache.GetOrComputeAsync(from, to, compareWindow, async ct2 =>
        {
            // The current period's aggregates are kept because the hidden block is derived from
            // them, while the previous period only needs its KPIs.
            var curAggs = await LoadSalesAsync(from, to, ct2);
            var curKpi = ExecCalcHelper.Kpis(curAggs, await LoadCashAsync(from, to, ct2));
            var prevKpi = ExecCalcHelper.Kpis(await LoadSalesAsync(prevFrom, prevTo, ct2),
                                              await LoadCashAsync(prevFrom, prevTo, ct2));
            return (curKpi, prevKpi, ExecCalcHelper.Hidden(curAggs));
        }, ct);

        // Relative change rounded by MoneyMath, for example current 120 against previous 100 gives
        // (120-100)/100 = 0.2. A previous value of 0 gives null, because no ratio can be formed.
        decimal? Delta(decimal a, decimal b) => b == 0 ? null : MoneyMath.Round((a - b) / b);
        // The flag on both margin deltas is set when the previous period has no product cost at
        // all, because that comparison has no cost basis.
        ExecDeltaDto D(decimal a, decimal b) => new(a, Delta(a, b), prev.ProductCost == 0);

        // Service and gross tips get a fallback flag when either period used fallback samples.
        bool fb = cur.FallbackSamples > 0 || prev.FallbackSamples > 0;
        // Only the current period's absolute values are returned; the previous period appears only
        // inside the deltas. Voucher figures are taken from the current period.
        return new PeriodKpisDto(
            new ExecDeltaDto(cur.Turnover, Delta(cur.Turnover, prev.Turnover), false),
            new ExecDeltaDto(cur.Orders, Delta(cur.Orders, prev.Orders), false),
            new ExecDeltaDto(cur.AvgCheck, Delta(cur.AvgCheck, prev.AvgCheck), false),
            new ExecDeltaDto(cur.Guests, Delta(cur.Guests, prev.Guests), false),
            new ExecDeltaDto(cur.ItemsSold, Delta(cur.ItemsSold, prev.ItemsSold), false),
            new ExecDeltaDto(cur.Cancelled, Delta(cur.Cancelled, prev.Cancelled), false),
            D(cur.GrossMargin, prev.GrossMargin),
            D(cur.ProductsOnly, prev.ProductsOnly),
            new ExecDeltaDto(cur.ProductCost, Delta(cur.ProductCost, prev.ProductCost),
                Fallback: access.CostAccessLevel >= 2),
            new ExecDeltaDto(cur.Service, Delta(cur.Service, prev.Service), Fallback: fb),
            new ExecDeltaDto(cur.TipsGross, Delta(cur.TipsGross, prev.TipsGross), Fallback: fb),
            new ExecDeltaDto(cur.CashHandling, Delta(cur.CashHandling, prev.CashHandling), false),
            new ExecDeltaDto(cur.ShortOver, Delta(cur.ShortOver, prev.ShortOver), false),
            new ExecDeltaDto(cur.CashCollected, Delta(cur.CashCollected, prev.CashCollected), false),
            new ExecDeltaDto(cur.CashRevenue, Delta(cur.CashRevenue, prev.CashRevenue), false),
            new ExecDeltaDto(cur.CardRevenue, Delta(cur.CardRevenue, prev.CardRevenue), false),
            new ExecVoucherKpi(
                cur.VouchersCashed.Count, cur.VouchersCashed.Value,
                cur.VouchersIssued.Count, cur.VouchersIssued.Value,
                ExecRevenueStatsDto.From(cur.VouchersRedeemed), access.ShowRedeemedVouchers),
            access.CostAccessLevel, compareWindow.From, compareWindow.To, hidden);
    }

    // ── Umsatz über Zeit (Tag/Woche/Monat, echt über den Zeitraum) ──────────

    /// <summary>
    /// Zahlen eines Buckets <paramref name="b"/> — nach identischen Regeln wie
    /// LoadSalesAsync: Kasse/KellnerApp, gewertete Orders (CustomerOrder,
    /// Completed), Zeilen ohne Void/Vortrag.
    /// </summary>
    private async Task<TimeBucketDto> BucketAsync(DateOnly b, int count, CancellationToken ct)
    {
        // The bucket covers count days starting at b, so a weekly bucket with count 7 ends six
        // days after b.
        var to = DateOnly.FromDayNumber(b.DayNumber + count - 1);
        // Orders with a zero total are excluded at the root, so they count neither toward the
        // order totals nor toward the item quantities.
        var lo = db.Orders.Where(o => o.Total != 0).AsQueryable();
        var l = from o in lo
                from ln in o.Lines
                select new
                {
                    o.Kind,
                    o.Status,
                    o.BusinessDate,
                    o.Total,
                    o.Guests,
                    o.Origin,
                    ln.ProductId,
                    ln.Qty,
                    LineStatus = ln.Status
                };
        // The order-level filter excludes only the ProductionTool and Backoffice origins, so any
        // other origin adds to turnover, orders, guests and service.
        var orders = lo
            .Where(x => x.Kind == OrderKind.CustomerOrder && x.Status == OrderStatus.Completed
                        && x.Origin != OrderOrigin.ProductionTool && x.Origin != OrderOrigin.Backoffice
                        && x.Total != 0)
            .Where(x => x.BusinessDate >= b && x.BusinessDate <= to)
            .Select(x => new { x.BusinessDate, x.Total, x.Guests, x.Origin, x.ServiceChargeAmount });
        // Item counts are stricter: non-void lines of orders from the POS or the KellnerApp only.
        var lines = from x in l
                    where x.LineStatus != OrderLineStatus.Void
                          && x.Kind == OrderKind.CustomerOrder
                          && x.Status == OrderStatus.Completed
                          && x.BusinessDate >= b && x.BusinessDate <= to
                          && x.Origin != OrderOrigin.ProductionTool
                          && x.Origin != OrderOrigin.Backoffice
                          && x.Total != 0
                          && (x.Origin == OrderOrigin.Pos || x.Origin == OrderOrigin.KellnerApp)
                    select x;

        // Grouping by a constant lets the sums and the count come back in one query. An empty
        // bucket returns no group, and the null checks below then turn that into zeros.
        var agg = await orders.GroupBy(_ => 1).Select(g => new
        {
            Turnover = g.Sum(o => o.Total),
            Orders = g.Count(),
            Guests = g.Sum(o => o.Guests),
            Service = g.Where(o => o.Origin != OrderOrigin.ProductionTool
                                   && o.Origin != OrderOrigin.Backoffice)
                       .Sum(o => o.ServiceChargeAmount),
        }).FirstOrDefaultAsync(ct);
        // Item count is the sum of line quantities, so fractional or multi-unit quantities are
        // added as they are.
        var items = await lines.Select(x => x.Qty).SumAsync(ct);

        // Label and bucket length are left to the caller, which sets them with a with-expression.
        return new TimeBucketDto(b, agg?.Turnover ?? 0m, agg?.Orders ?? 0,
            agg?.Guests ?? 0, items, agg?.Service ?? 0m);
    }

    public Task<IReadOnlyList<TimeBucketDto>> GetTimeSeriesAsync(
        DateOnly from, DateOnly to, ExecGranularity granularity, CancellationToken ct)
        => execCache.GetOrComputeTimeSeriesAsync(from, to, granularity,
            ct2 => ComputeTimeSeriesAsync(from, to, granularity, ct2), ct);

    private async Task<IReadOnlyList<TimeBucketDto>> ComputeTimeSeriesAsync(
        DateOnly from, DateOnly to, ExecGranularity granularity, CancellationToken ct)
    {
        // Each bucket is a start day, a day count and a display label, and the count is clipped to
        // the requested range.
        var buckets = new List<(DateOnly Start, int Count, string Label)>();
        switch (granularity)
        {
            case ExecGranularity.Day:
                // One bucket per day, including both ends of the range.
                for (var d = from; d <= to; d = d.AddDays(1))
                    buckets.Add((d, 1, LabelHelper.De.TimeBucketLabels.Day(d)));
                break;
            case ExecGranularity.Week:
            {
                // Weeks start on Monday. If from is a Wednesday, the first bucket runs Wednesday
                // to Sunday with a count of 5.
                var monday = WeekStart(from);
                while (monday <= to)
                {
                    // The start is clipped to from and the end to to, so edge weeks are partial
                    // and their day count shows it.
                    var s = monday < from ? from : monday;
                    var e = monday.AddDays(6) > to ? to : monday.AddDays(6);
                    buckets.Add((s, e.DayNumber - s.DayNumber + 1,
                                 LabelHelper.De.TimeBucketLabels.WeekRange(s, e)));
                    monday = monday.AddDays(7);
                }
                break;
            }
            default: // Month — volle Monate des Zeitraums
            {
                // Calendar months are clipped the same way, so a range starting on the 10th gives
                // a first bucket from the 10th to the end of that month. The month counter rolls
                // over into the next year after 12.
                int y = from.Year, m = from.Month;
                while (new DateOnly(y, m, 1) <= to)
                {
                    var s = new DateOnly(y, m, 1) < from ? from : new DateOnly(y, m, 1);
                    var end = new DateOnly(y, m, DateTime.DaysInMonth(y, m));
                    var e = end > to ? to : end;
                    buckets.Add((s, e.DayNumber - s.DayNumber + 1,
                                 LabelHelper.De.TimeBucketLabels.Month(s)));
                    if (++m > 12) { m = 1; y++; }
                }
                break;
            }
        }

        var result = new List<TimeBucketDto>(buckets.Count);
        foreach (var (start, count, label) in buckets)
        {
            // Buckets are queried one at a time because the single db context cannot run queries
            // in parallel, and cancellation is checked between them.
            ct.ThrowIfCancellationRequested();
            var row = await BucketAsync(start, count, ct);
            result.Add(row with { Label = label, GranularityDays = count });
        }
        return result;
    }

    /// <summary>
    /// Sunday steps back 6 days. Any other weekday steps back DayOfWeek minus 1, so Wednesday (3)
    /// moves back 2 days to Monday.
    /// </summary>
    private static DateOnly WeekStart(DateOnly d) =>
        d.AddDays(d.DayOfWeek == DayOfWeek.Sunday ? -6 : 1 - (int)d.DayOfWeek);

    // ── Warengruppen (Ebene 2) ──────────────────────────────────────────────

    public Task<IReadOnlyList<CategoryRowDto>> GetCategoriesAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
        => execCache.GetOrComputeCategoriesAsync(from, to, ct2 => ComputeCategoriesAsync(from, to, ct2), ct);

    private async Task<IReadOnlyList<CategoryRowDto>> ComputeCategoriesAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        var access = await ExecCalcHelper.GetAccessAsync(db, ct);
        var aggs = await LoadSalesAsync(from, to, ct);
        // Product to category map. Products missing from it fall back to Guid.Empty, and the
        // grouping below drops those.
        var catalog = await db.Products.Select(p => new { p.Id, p.CategoryId }).ToListAsync(ct)
            .ContinueWith(t => t.Result.ToDictionary(x => x.Id, x => x.CategoryId), ct);

        var rows = new List<CategoryRowDto>();
        foreach (var g in aggs.GroupBy(a => catalog.GetValueOrDefault(a.ProductId, Guid.Empty))
                              .Where(g => g.Key != Guid.Empty))
        {
            var turnover = g.Sum(a => a.Turnover);
            // cost adds up only the products whose cost is known. any tells whether there was at
            // least one, and coverage turns false as soon as one product lacks a cost.
            decimal cost = 0; bool any = false, coverage = true;
            foreach (var a in g) { if (a.Cost is decimal c) { cost += c; any = true; } else coverage = false; }
            // Cost and margin appear only at cost access level 2 or higher and when at least one
            // cost is known, and margin also needs positive turnover. For turnover 200 and cost 50
            // the margin is (200-50)/200 = 0.75. Coverage is null when no cost is known.
            rows.Add(new CategoryRowDto(g.Key, g.Max(a => a.CategoryName) is { } n ? n : string.Empty,
                turnover, g.Sum(a => a.Qty),
                access.CostAccessLevel >= 2 && any ? cost : null,
                access.CostAccessLevel >= 2 && any && turnover > 0
                    ? MoneyMath.Round((turnover - cost) / turnover) : null,
                any ? coverage : null));
        }
        // Categories are ordered by turnover, highest first.
        return rows.OrderByDescending(r => r.Turnover).ToList();
    }

    // ── Artikel (Ebene 3): Storno/vollhausgegeben informativ ────────────────

    public Task<IReadOnlyList<ProductRowDto>> GetProductsAsync(
        DateOnly from, DateOnly to, Guid? categoryId, CancellationToken ct)
        => execCache.GetOrComputeProductsAsync(from, to, categoryId, ct2 => ComputeProductsAsync(from, to, categoryId, ct2), ct);

    private async Task<IReadOnlyList<ProductRowDto>> ComputeProductsAsync(
        DateOnly from, DateOnly to, Guid? categoryId, CancellationToken ct)
    {
        var access = await ExecCalcHelper.GetAccessAsync(db, ct);
        // Catalog keyed by product id, used both to filter by category and to group rows for
        // ranking.
        var catalog = await db.Products
            .Select(p => new { p.Id, p.CategoryId, p.Name })
            .ToListAsync(ct)
            .ContinueWith(t => t.Result.ToDictionary(x => x.Id), ct);
        // MealType pro Artikel: Neben-/Hauptmahlzeit-Ampel.
        var mealTypes = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.MealType })
            .ToListAsync(ct)
            .ContinueWith(t => t.Result.ToDictionary(x => x.Id, x => x.MealType), ct);

        var aggs = await LoadSalesAsync(from, to, ct);
        // Sales of products that are not in the catalog are dropped whenever a category filter is
        // given.
        if (categoryId.HasValue)
            aggs = aggs.Where(a => catalog.TryGetValue(a.ProductId, out var c) && c.CategoryId == categoryId).ToList();

        // Margin needs cost access level 2 or higher, a known cost and positive turnover. Products
        // without a meal type default to Hauptmahlzeit.
        var rows = aggs.Select(a => new ProductRowDto(
            a.ProductId, a.ProductName, a.Qty, a.Turnover, a.Cost,
            access.CostAccessLevel >= 2 && a.Cost is decimal c && a.Turnover > 0
                ? MoneyMath.Round((a.Turnover - c) / a.Turnover) : null,
            mealTypes.GetValueOrDefault(a.ProductId, MealType.Hauptmahlzeit))).ToList();

        // Margin ranks are computed within each product's category, and products that are not in
        // the catalog get no rank.
        foreach (var g in rows.GroupBy(r => catalog.TryGetValue(r.ProductId, out var p) ? p.CategoryId : (Guid?)null)
                              .Where(g => g.Key != null))
        {
            // Margins are sorted from highest to lowest, so IndexOf gives tied margins the same
            // best rank: 0.6, 0.4, 0.4 give ranks 1, 2, 2.
            var margins = g.Select(r => r.Margin).OfType<decimal>().OrderByDescending(m => m).ToList();
            // n counts the category's products that have a known cost, whether or not a margin was
            // shown for them.
            var n = aggs.Count(a => a.Cost.HasValue
                && (catalog.TryGetValue(a.ProductId, out var p) ? p.CategoryId : (Guid?)null) == g.Key);
            foreach (var r in g)
            {
                // A row without a margin gets rank 0.
                var rank = r.Margin is decimal m ? margins.IndexOf(m) + 1 : 0;
                // A rank of (1, 1), meaning the only costed product in its category, is reported
                // as null. Rows are records, so IndexOf finds the row by value and the updated
                // copy replaces it in place.
                rows[rows.IndexOf(r)] = r with { MarginRank = (1, 1) == (rank, n) ? null : (rank, n) };
            }
        }

        // Non-void lines of the given orders, restricted to products of the chosen category when
        // one is set.
        IQueryable<OrderLineRow> Lines(IQueryable<Order> source) => categoryId is Guid cat
            ? from o in source
              from l in o.Lines
              where l.Status != OrderLineStatus.Void
                    && db.Products.Any(p => p.Id == l.ProductId && p.CategoryId == cat)
              select new OrderLineRow { O = o, L = l }
            : from o in source
              from l in o.Lines
              where l.Status != OrderLineStatus.Void
              select new OrderLineRow { O = o, L = l };

        // Zusatzspalten: Storno / vollhausgegeben (informativ).
        var revLines = Lines(db.Orders
            .Where(o => o.Kind == OrderKind.CustomerOrder && o.Status == OrderStatus.Completed
                        && o.BusinessDate >= from && o.BusinessDate <= to
                        && (o.Origin == OrderOrigin.Pos || o.Origin == OrderOrigin.KellnerApp)));
        // Cancelled quantities come from void lines whose reason is neither Transfer nor
        // ToProgress, with no filter on order status. They are not filtered by category, but only
        // products that already have a row pick them up.
        var cancelled = await (
            from l in db.OrderLines
            join o in db.Orders on l.OrderId equals o.Id
            where l.Status == OrderLineStatus.Void
                  && l.VoidReason != OrderLineVoidReason.Transfer
                  && l.VoidReason != OrderLineVoidReason.ToProgress
                  && o.Kind == OrderKind.CustomerOrder
                  && o.BusinessDate >= @from && o.BusinessDate <= to
                  && (o.Origin == OrderOrigin.Pos || o.Origin == OrderOrigin.KellnerApp)
            group l by l.ProductId into g
            select new { ProductId = g.Key, Qty = g.Sum(x => x.Qty) }).ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);
        // Quantities given away in full are summed per product from the counted, non-void lines.
        var comp = (from x in revLines where x.L.IsVollhausgegeben
                    group x.L by x.L.ProductId into g
                    select new { ProductId = g.Key, Qty = g.Sum(l => l.Qty) }).ToDictionary(x => x.ProductId, x => x.Qty);
        // Products with no cancellation or no give-away get 0, and products that have only
        // cancellations and no sales get no row at all.
        return rows.Select(r => r with { CancelledQty = cancelled.GetValueOrDefault(r.ProductId, 0m),
                                          CompQty = comp.GetValueOrDefault(r.ProductId, 0m) }).ToList();
    }
}
