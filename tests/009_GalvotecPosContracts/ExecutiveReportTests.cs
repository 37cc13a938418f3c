using Galvotec.Pos.Contracts.Reports.Executive;

namespace Galvotec.Tests.Contracts;

public class ExecutiveReportTests
{
    // Wednesday; March 2025 has 31 days and starts on a Saturday.
    private static readonly DateOnly Wed = new(2025, 3, 12);

    private static decimal WeekdayPattern(DateOnly d) => ReportPeriods.Weekday(d) >= 5 ? 2000m : 1000m;

    [Fact]
    public void Forecast_projects_week_and_month_from_weekday_averages()
    {
        var sales = new Dictionary<DateOnly, decimal>();
        for (var d = Wed.AddDays(-56); d < Wed; d = d.AddDays(1)) sales[d] = WeekdayPattern(d);
        sales[Wed] = 400m;   // today is still open

        var f = SalesForecaster.Forecast(sales, Wed);

        Assert.True(f.Enough);
        Assert.Equal(56, f.HistoryDays);
        Assert.Equal(1m, f.TrendFactor);
        // Today counts as at least its expected value.
        Assert.Equal(400m, f.TodayActual);
        Assert.Equal(1000m, f.TodayForecast);
        // Mon + Tue + today's expected + Thu, Fri and the weekend.
        Assert.Equal(2400m, f.WeekActual);
        Assert.Equal(9000m, f.WeekForecast);
        Assert.Equal(15400m, f.MonthActual);
        Assert.Equal(41000m, f.MonthForecast);
        // A perfectly regular history leaves no spread around the month forecast.
        Assert.Equal(41000m, f.MonthForecastLow);
        Assert.Equal(41000m, f.MonthForecastHigh);
    }

    [Fact]
    public void Forecast_needs_two_weeks_of_history()
    {
        var sales = new Dictionary<DateOnly, decimal>();
        for (var d = Wed.AddDays(-10); d <= Wed; d = d.AddDays(1)) sales[d] = 1000m;

        var f = SalesForecaster.Forecast(sales, Wed);

        Assert.False(f.Enough);
        Assert.Equal(SalesForecaster.InsufficientText, f.InsufficientReason);
        Assert.Equal(10, f.HistoryDays);
        Assert.Equal(0m, f.MonthForecast);
    }

    private static DensityCellDto Cell(int weekday, int slot, int gap, int waiters = 3, double actual = 1) =>
        new(weekday, slot, Samples: 4, AvgOccupiedTables: 10, MaxOccupiedTables: 12, OccupancyPercent: 50m,
            OrdersPerHour: 20, NetSales: 1500m, KitchenLines: 30, TakeAwayOrders: 1, DeliveryOrders: 2,
            AvgPrepMinutes: null, RecommendedWaiters: waiters, RecommendedCashiers: 1, ActualStaff: actual, GapStaff: gap);

    [Fact]
    public void Staffing_recommends_staff_and_merges_adjacent_gaps()
    {
        var rules = StaffingPlanner.DefaultRules;
        Assert.Equal((3, 3), StaffingPlanner.Recommend(13, 85, rules));
        // Exact multiples need no extra person.
        Assert.Equal((2, 1), StaffingPlanner.Recommend(12, 40, rules));
        // No load recommends nobody rather than the minimum.
        Assert.Equal((0, 0), StaffingPlanner.Recommend(0, 0, rules));

        var cells = new[]
        {
            Cell(0, 18, gap: 2), Cell(0, 19, gap: 1), Cell(0, 20, gap: 0),
            Cell(0, 21, gap: -2, waiters: 1, actual: 3),
        };
        var gaps = StaffingPlanner.BuildGaps(cells);

        Assert.Equal(2, gaps.Count);
        Assert.Equal(new StaffingGapDto(0, 18, 20, 3, 1, 2,
            "Pazartesi 09:00–10:00 arası 2 personel eksik görünüyor (önerilen 3, çalışan ort. 1)."), gaps[0]);
        Assert.Equal((21, 22, -2), (gaps[1].FromSlot, gaps[1].ToSlot, gaps[1].Missing));
        Assert.Contains("2 personel fazla", gaps[1].Text);
    }

    [Fact]
    public void Alerts_are_ordered_by_severity_and_capped()
    {
        var facts = new ExecAlertFacts
        {
            InventoryEnabled = true,
            UrgentStockItems = 2,
            SoonStockItems = 3,
            CriticalStockItems = 4,
            CashOverThresholdSessions = 1,
            CashThreshold = 100m,
            CashShortageThisMonth = 1250m,
            CashShortageTopUser = "Ali",
            HasCostAccess = true,
            HasCostData = true,
            CostIncreases = [("Un", 12.5m), ("Süt", 5m)],
            OrderCount = 25,
            CancelRatePercent = 3m,
            PreviousCancelRatePercent = 1m,
            // Rises a point but stays under the 3% floor.
            LossPercent = 2.8m,
            PreviousLossPercent = 1.5m,
        };

        var alerts = ExecAlertComposer.Compose(facts);

        Assert.Equal(["stock.urgent", "cash.threshold", "cash.shortage", "cost.increase", "cancel.rate"],
            alerts.Select(a => a.Code));
        Assert.Equal(ExecAlertSeverity.Critical, alerts[0].Severity);
        Assert.Equal(ExecReportTab.StockCover, alerts[0].Target);
        Assert.Equal("Bu ay toplam kasa açığı 1.250 ₺ (en çok Ali).", alerts[2].Text);
        Assert.Equal("Un alış fiyatı %12,5 arttı (+1 kalem daha); satış fiyatını gözden geçirin.", alerts[3].Text);
    }

    [Fact]
    public void Alerts_need_enough_orders_and_cost_access()
    {
        var alerts = ExecAlertComposer.Compose(new ExecAlertFacts
        {
            InventoryEnabled = true,
            CriticalStockItems = 4,
            OrderCount = 19,
            CancelRatePercent = 10m,
            PreviousCancelRatePercent = 1m,
            CostIncreases = [("Un", 12.5m)],
        });

        // Without urgent items the critical-stock warning shows; the small sample and the missing
        // cost access keep the other rules quiet.
        Assert.Equal(["stock.critical"], alerts.Select(a => a.Code));
    }

    [Fact]
    public void Stock_cover_classifies_days_left()
    {
        Assert.Equal(StockCoverState.NoData, StockCoverRules.Classify(null));
        Assert.Equal(StockCoverState.Urgent, StockCoverRules.Classify(-1));
        Assert.Equal(StockCoverState.Urgent, StockCoverRules.Classify(StockCoverRules.UrgentDays));
        Assert.Equal(StockCoverState.Soon, StockCoverRules.Classify(4));
        Assert.Equal(StockCoverState.Soon, StockCoverRules.Classify(StockCoverRules.SoonDays));
        Assert.Equal(StockCoverState.Ok, StockCoverRules.Classify(8));
        Assert.Equal("Bugün biter", StockCoverRules.DaysText(0));
        Assert.Equal("Acil", StockCoverRules.Name(StockCoverRules.Classify(2)));
    }

    [Fact]
    public void Menu_engineering_sorts_costed_sold_items_into_four_classes()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
        var result = MenuEngineering.Classify(
        [
            new(a, 40, 10m), new(b, 30, 2m), new(c, 5, 12m), new(d, 5, 1m),
            new(Guid.NewGuid(), 0, 5m),      // not sold
            new(Guid.NewGuid(), 10, null),   // no cost
        ]);

        Assert.True(result.Available);
        Assert.Equal(17.5m, result.PopularityThresholdPercent);
        Assert.Equal(6.56m, result.AverageUnitProfit);   // 525 / 80
        Assert.Equal(4, result.Classes.Count);
        Assert.Equal(MenuClass.Star, result.Classes[a]);
        Assert.Equal(MenuClass.Plowhorse, result.Classes[b]);
        Assert.Equal(MenuClass.Puzzle, result.Classes[c]);
        Assert.Equal(MenuClass.Dog, result.Classes[d]);
    }

    [Fact]
    public void Menu_engineering_needs_four_costed_items()
    {
        var result = MenuEngineering.Classify(
            [new(Guid.NewGuid(), 4, 1m), new(Guid.NewGuid(), 4, 2m), new(Guid.NewGuid(), 4, 3m), new(Guid.NewGuid(), 4, null)]);

        Assert.False(result.Available);
        Assert.NotNull(result.UnavailableReason);
        Assert.Empty(result.Classes);
    }

    [Fact]
    public void Report_periods_resolve_and_detect_presets()
    {
        Assert.Equal((new DateOnly(2025, 3, 10), Wed), ReportPeriods.Resolve(ReportPreset.ThisWeek, Wed));
        Assert.Equal((new DateOnly(2025, 2, 1), new DateOnly(2025, 2, 28)), ReportPeriods.Resolve(ReportPreset.LastMonth, Wed));
        Assert.Equal((new DateOnly(2025, 1, 1), Wed), ReportPeriods.Resolve(ReportPreset.Last3Months, Wed));
        Assert.Equal(ReportPreset.LastMonth, ReportPeriods.Detect(new DateOnly(2025, 2, 1), new DateOnly(2025, 2, 28), Wed));
        Assert.Equal(ReportPreset.Custom, ReportPeriods.Detect(new DateOnly(2025, 2, 2), new DateOnly(2025, 2, 28), Wed));
        Assert.Equal(ChartGranularity.Hour, ReportPeriods.Effective(ChartGranularity.Auto, Wed, Wed));
        Assert.Equal(ChartGranularity.Week, ReportPeriods.Effective(ChartGranularity.Auto, Wed, Wed.AddDays(99)));
    }

    [Fact]
    public void Report_periods_pick_the_comparison_range()
    {
        // A whole month compares with the whole previous month, cut at its end.
        Assert.Equal((new DateOnly(2025, 2, 1), new DateOnly(2025, 2, 28)),
            ReportPeriods.Comparison(new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 31), ComparisonMode.PreviousPeriod));
        // A Monday-based week compares with the same weekdays a week back.
        Assert.Equal((new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 5)),
            ReportPeriods.Comparison(new DateOnly(2025, 3, 10), Wed, ComparisonMode.PreviousPeriod));
        // Anything else compares with the equal span just before it.
        Assert.Equal((new DateOnly(2025, 3, 5), new DateOnly(2025, 3, 14)),
            ReportPeriods.Comparison(new DateOnly(2025, 3, 15), new DateOnly(2025, 3, 24), ComparisonMode.PreviousPeriod));
        Assert.Null(ReportPeriods.Comparison(Wed, Wed, ComparisonMode.None));
    }
}
