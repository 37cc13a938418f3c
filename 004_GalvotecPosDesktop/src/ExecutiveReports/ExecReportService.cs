/*
 * Turns scanned sales data into the executive report's summary and cash figures. BuildSummary
 * resolves the filter's dates, scans the current and the comparison period, and turns each scan
 * into KPIs through ToKpis. It then adds a chart series, a weekday-by-hour heat map, category and
 * top-product shares, a forecast and alerts. The alerts are fed by CashSummary and the stock-cover
 * rows passed in. Both periods are always scanned, even when the filter asks for no comparison.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Pos.Desktop.ExecutiveReports;

internal sealed partial class ExecReportService
{
    /// <summary>
    /// Each bound falls back to today on its own, so a filter with neither date set becomes a
    /// single-day report for today.
    /// </summary>
    private static (DateOnly From, DateOnly To) Effective(ExecReportFilter f, DateOnly today) => (
        f.From == default ? today : f.From,
        f.To == default ? today : f.To);

    /// <summary>
    /// All money totals are taken from the scan in d; only the cancelled figures come from a fresh
    /// CancelledOrders query over from..to. Cost, profit and margin stay null unless access is true
    /// and some costed product has positive net.
    /// </summary>
    private PeriodKpisDto ToKpis(
        PeriodData d, ExecReportFilter f, DateOnly from, DateOnly to, bool access)
    {
        // Flattens every order into (order, line) pairs so that line amounts can be filtered by
        // flags on the parent order.
        var kept = d.Orders.SelectMany(o => o.Lines.Select(l => (Order: o, Line: l))).ToList();
        var keptTurnover = kept.Sum(x => x.Line.Total);
        var keptDiscounts = kept.Where(x => x.Order.IsDiscounted).Sum(x => x.Line.Discount);
        var keptVoided = kept.Where(x => x.Order.IsVoided).Sum(x => x.Line.Total);

        // Without a category filter the orders' own gross totals are used. With one, only the
        // summed line totals are counted, rounded through Cents.
        var gross = d.CategoryId is null
            ? d.Orders.Sum(o => o.Gross)
            : Cents(kept.Sum(x => x.Line.Total));
        var cancelledOrders = CancelledOrders(f, from, to).ToList();
        var cancelled = cancelledOrders.Sum(o => o.Gross);
        var cancelledItems = cancelledOrders.Sum(o => o.Items);
        var cancelledCount = cancelledOrders.Count(o => o.IsVoided);

        var ordered = d.Orders.Count;
        var items = d.Orders.Sum(o => o.Items);
        // Picks the hour with the highest net. Ties go to the hour with more orders, then to the
        // earlier hour. It is null when there are no orders, so the hour is reported as null and
        // its net and count as 0.
        var best = d.Orders
            .GroupBy(o => o.Time.Hour)
            .Select(g => new { g.Key, Net = g.Sum(o => o.Net), N = g.Count() })
            .OrderByDescending(x => x.Net)
            .ThenByDescending(x => x.N)
            .ThenBy(x => x.Key)
            .FirstOrDefault();

        decimal? cost = null, profit = null, margin = null;
        bool hasCost = false;
        if (access)
        {
            var costed = d.Products.Where(p => p.HasCost).ToList();
            var costedNet = costed.Sum(p => p.Net);
            // Margin is measured only over products that have a cost, so uncosted sales neither
            // raise nor lower it. For example, costed net 200 and cost 150 give profit 50, and 50
            // / 200 * 100 = 25 is passed to RoundPct.
            if (costed.Count > 0 && costedNet > 0m)
            {
                hasCost = true;
                // Extra unit cost is per unit, so it is multiplied by quantity and rounded through
                // Cents before being added to the summed product cost.
                cost = costed.Sum(p => p.Cost) + Cents(costed.Sum(p => p.Quantity * p.ExtraUnitCost));
                profit = costedNet - cost;
                margin = RoundPct(profit.Value / costedNet * 100m);
            }
        }

        var payments = d.Orders.GroupBy(o => o.PaymentType).Select(g => new
        {
            g.Key,
            Count = g.Count(),
            Total = g.Sum(o => o.Gross),
        }).OrderBy(x => x.Key).ToList();
        // Shares returns one value per input total in the same order, so paymentShares[i] lines up
        // with payments[i] below.
        var paymentShares = Shares(payments.Select(p => p.Total).ToList());
        // The average per order and per item fall back to 0 when the count is zero instead of
        // dividing by zero. After the cancelled total come keptVoided + gross, then the sum of all
        // four components.
        return new PeriodKpisDto(
            from, to, d.Net,
            keptTurnover,
            ordered,
            items,
            ordered == 0 ? 0m : Cents(d.Net / ordered),
            items == 0 ? 0m : Cents(d.Net / items),
            cost,
            profit,
            margin,
            hasCost,
            keptDiscounts,
            cancelled,
            keptVoided + gross,
            keptDiscounts + cancelled + keptVoided + gross,
            cancelledCount,
            cancelledItems,
            best?.Key,
            best?.Net ?? 0m,
            best?.N ?? 0,
            payments.Select((p, i) => new PaymentShareDto(p.Key, null, p.Count, p.Total, paymentShares[i])).ToList());
    }

    public ExecSummaryDto BuildSummary(
        ExecReportFilter filter,
        bool canViewCost,
        IReadOnlyList<StockCoverRowDto> stockCoverWindow,
        decimal cashOverThreshold)
    {
        var (from, to) = Effective(filter, Today);
        // The filter is rewritten with the resolved dates so the returned summary records the
        // actual range, not default dates.
        filter = filter with { From = from, To = to };                // frozen into the snapshot
        var granularity = ReportPeriods.Effective(filter.Granularity, from, to);

        var current = ScanPeriod(filter, from, to);
        // With no comparison chosen the previous period is still computed, because the alert facts
        // below need previous cancel and loss rates.
        var prevRange = ReportPeriods.Comparison(from, to, filter.Compare == ComparisonMode.None ? ComparisonMode.PreviousPeriod : filter.Compare).Value;
        var previous = ScanPeriod(filter, prevRange.From, prevRange.To);

        var kpis = ToKpis(current, filter, from, to, canViewCost);
        var compare = filter.Compare == ComparisonMode.None ? null : ToKpis(previous, filter, prevRange.From, prevRange.To, canViewCost);

        var series = BuildSeries(current, from, to, null);
        // The previous series is given the current series' length, passed to BuildSeries.
        var seriesPrev = filter.Compare == ComparisonMode.None ? null : BuildSeries(previous, prevRange.From, prevRange.To, series.Count);

        // 7 weekdays × 24 hours = 168 cells, each built by scanning every current order. Empty
        // cells are kept with 0 net and 0 count.
        var heatCells = new List<HeatCellDto>(7 * 24);
        for (var weekday = 0; weekday < 7; weekday++)
        for (var hour = 0; hour < 24; hour++)
        {
            var cell = current.Orders.Where(o => ReportPeriods.Weekday(o.CalendarDay) == weekday && o.Time.Hour == hour).ToList();
            heatCells.Add(new HeatCellDto(weekday, hour, cell.Sum(o => o.Net), cell.Count));
        }

        var byProduct = current.Products.GroupBy(p => p.CategoryId)
            .Select(g => new { CategoryId = g.Key, Quantity = g.Sum(p => p.Quantity), Net = g.Sum(p => p.Net) })
            .OrderByDescending(x => x.Net)
            .ToList();
        // Shares are taken after sorting by net, so catShares[i] matches byProduct[i].
        var catShares = Shares(byProduct.Select(c => c.Net).ToList());
        var categorySplit = byProduct.Select((c, i) => new CategoryShareDto(c.CategoryId, CategoryName(c.CategoryId), c.Quantity, c.Net, catShares[i])).ToList();

        // Daily Sales, unaffected by the report's filters — it uses a fixed window and
        // the whole business, so the same call the Sales page makes always gives the same forecast.
        var dailyByDay = Orders.Where(o => o.CalendarDay >= Today.AddDays(-(HeatWindowDays - 1)) && o.CalendarDay <= Today)
            .GroupBy(o => o.CalendarDay).ToDictionary(g => g.Key, g => g.Sum(o => o.Net));
        var forecast = SalesForecaster.Forecast(dailyByDay, Today, Orders.Count == 0 ? null : Orders.Min(o => o.CalendarDay));

        // Reuses the comparison KPIs when present; otherwise computes them from the
        // previous-period scan only for the alert rates.
        var compareKpi = compare ?? ToKpis(previous, filter, prevRange.From, prevRange.To, canViewCost);
        var (cashShortageThisMonth, cashShortageTopUser, cashOverThresholdSessions) = CashSummary(cashOverThreshold);

        var facts = new ExecAlertFacts
        {
            InventoryEnabled = stockCoverWindow.Count > 0,
            UrgentStockItems = stockCoverWindow.Count(r => r.State == StockCoverState.Urgent),
            SoonStockItems = stockCoverWindow.Count(r => r.State == StockCoverState.Soon),
            CriticalStockItems = stockCoverWindow.Count(r => r.State == StockCoverState.Urgent),
            CostIncreases = canViewCost ? [("TODO: wire history comparison", 12.5m)] : [],
            MarginDrops = [],
            CancelRatePercent = Pct(kpis.CancelledOrderCount, kpis.OrderCount),
            PreviousCancelRatePercent = Pct(compareKpi.CancelledOrderCount, compareKpi.OrderCount),
            OrderCount = kpis.OrderCount + kpis.CancelledOrderCount,
            LossPercent = Pct(kpis),
            PreviousLossPercent = Pct(compareKpi),
            CashShortageThisMonth = cashShortageThisMonth,
            CashShortageTopUser = cashShortageTopUser,
            CashOverThresholdSessions = cashOverThresholdSessions,
            CashThreshold = cashOverThreshold,
            HasCostData = kpis.HasCostData,
            HasCostAccess = canViewCost,
        };
        var alerts = ExecAlertComposer.Compose(facts);

        // The comparison name's first character is upper-cased with the Tr culture, and the
        // previous range is appended in short date format.
        var comparisonLabel = filter.Compare == ComparisonMode.None ? null
            : char.ToUpper(ReportPeriods.ComparisonName(filter.Compare)[0], Tr) + ReportPeriods.ComparisonName(filter.Compare)[1..] + $" ({prevRange.From:d} → {prevRange.To:d})";

        // Shares are computed in the products' scan order. The index is captured before sorting,
        // so each product keeps its own share after reordering.
        var productShares = Shares(current.Products.Select(p => p.Net).ToList());
        var productComparer = StringComparer.Create(Tr, ignoreCase: false);
        // Top five by net, then quantity, then name compared case-sensitively under the Tr
        // culture.
        var products = current.Products
            .Select((p, i) => (Product: p, Share: productShares[i]))
            .OrderByDescending(x => x.Product.Net).ThenByDescending(x => x.Product.Quantity).ThenBy(x => x.Product.ProductName, productComparer)
            .Take(5)
            .Select(x => new TopProductDto(x.Product.ProductId, x.Product.ProductName, CategoryName(x.Product.CategoryId), x.Product.Quantity, x.Product.Net, x.Share))
            .ToList();

        return new ExecSummaryDto(DateTimeOffset.Now, Currency, BusinessName, canViewCost, filter, granularity,
            kpis, compare, comparisonLabel, series, seriesPrev, heatCells, categorySplit, forecast, alerts, products);
    }

    public (decimal ShortageAmount, string? TopUser, int SessionsOverThreshold) CashSummary(decimal threshold)
    {
        // "this month" is the current calendar month, with closed-only sessions and a cashier to
        // attribute the shortage to.
        var monthStart = ReportPeriods.BucketStart(Today, ChartGranularity.Month);
        // Only sessions opened on or after the first of the current month count, whatever the
        // report's filter says.
        var closedSessions = Sessions.Where(s => s.Closed && s.OpenDate >= monthStart).ToList();
        // Negative differences are shortages. Summing them and negating gives a positive amount,
        // so -30 and -20 give 50.
        var shortfall = -closedSessions.Where(s => s.Difference < 0m).Sum(s => s.Difference);
        // Sorting ascending by each user's summed shortage puts the largest shortage first. The
        // result is null when no session this month is short.
        var topUser = closedSessions.Where(s => s.Difference < 0m)
            .GroupBy(s => s.UserName)
            .OrderBy(g => g.Sum(s => s.Difference))
            .FirstOrDefault()?.Key;
        // The count uses the absolute difference, so both overages and shortages count. With
        // threshold 10, +15 counts, and so do -15 and -11, but -10 and +5 do not.
        return (shortfall, topUser, closedSessions.Count(s => Math.Abs(s.Difference) > threshold));
    }
}
