using System.Globalization;
using System.Security.Claims;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>Executive reports: product performance, staff performance and stock cover.</summary>
public sealed partial class ExecReportService
{
    /// <summary>Share of the first count in the sum of both counts, in percent, rounded to one decimal
    /// (midpoint away from zero); 0 when both are zero.</summary>
    internal static decimal CancellationRatePct(int voids, int orders)
        => voids + orders == 0 ? 0m : decimal.Round(voids * 100m / (voids + orders), 1, MidpointRounding.AwayFromZero);

    /// <summary>Losses as a percentage of gross sales plus voids, rounded to one decimal; 0 when that base is not positive.</summary>
    internal static decimal WriteOffPlusNpzRatePct(ExecPeriodData period)
    {
        // The base adds voided amounts back to gross sales, so the rate is measured against
        // everything rung up, not only what was kept. Example: gross 900, voids 100, losses 50
        // gives 50 × 100 / 1000 = 5.0.
        var baseSales = period.GrossSales + period.VoidTotal;
        // A zero or negative base returns 0 rather than dividing; a negative base would otherwise
        // flip the sign of the rate.
        return baseSales <= 0m ? 0m : decimal.Round(period.LossTotal * 100m / baseSales, 1, MidpointRounding.AwayFromZero);
    }

    private static readonly CultureInfo RU = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Margin percent = (net − cost) / net × 100; null when the cost is unknown or the net revenue is not positive.</summary>
    internal static decimal? MarginPct(ExecSalesData.ProductAgg? p)
        => p is not null && p.Cost.HasValue && p.NetExVat > 0
            ? (p.NetExVat - p.Cost.Value) / p.NetExVat * 100m : (decimal?)null;

    /// <summary>Products sold at least 5 times in both windows whose margin percent fell by 5 points or more
    /// against the previous window; biggest drop first.</summary>
    private static IReadOnlyList<(string Name, decimal CurMarginPct, decimal PrevMarginPct)> MarginDeclines(
        IReadOnlyList<ExecSalesData.ProductAgg> cur, IReadOnlyList<ExecSalesData.ProductAgg> prev)
    {
        // Products under 5 units in the previous window are dropped here, so a product that
        // qualifies now but not before is never compared. ToDictionary throws on a duplicate
        // ProductId, so the previous list must hold one row per product.
        var prevById = prev.Where(p => p.Quantity >= 5m).ToDictionary(p => p.ProductId);
        var rows = new List<(string, decimal, decimal, decimal)>();
        // The unrounded margins are compared, so a drop of 4.96 points is excluded even though the
        // rounded figures shown may differ by 5.0.
        foreach (var p in cur.Where(p => p.Quantity >= 5m))
            if (prevById.TryGetValue(p.ProductId, out var prevP) && MarginPct(p) is { } cm && MarginPct(prevP) is { } pm && pm - cm >= 5m)
                rows.Add((p.Name, decimal.Round(cm, 1), decimal.Round(pm, 1), pm - cm));
        // Sorting uses the unrounded drop kept in the fourth field, so ties between rounded values
        // still order by the true difference.
        return rows.OrderByDescending(x => x.Item4).Select(x => (x.Item1, x.Item2, x.Item3)).ToList();
    }

    /// <summary>Quantity sold per category over the last 30 days, biggest first; trial bills excluded.</summary>
    private async Task<IReadOnlyList<(string Category, decimal Quantity)>> RealizedByCategoryAsync(DateOnly today, CancellationToken ct)
    {
        // The window runs from 30 days before today up to today, using the same inclusive or
        // exclusive end that OptionsOf applies elsewhere.
        var from = today.AddDays(-30);
        // Trial bills are always excluded here, whatever the reporting flag says elsewhere.
        var sales = await ExecSalesData.LoadProductsAsync(oyl, OptionsOf(from, today, false), ct);
        // Category names that differ only in letter case are merged, and the first-seen spelling
        // becomes the key.
        return sales.GroupBy(p => p.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Category: g.Key, Quantity: g.Sum(p => p.Quantity))).OrderByDescending(x => x.Quantity).ToList();
    }

    public async Task<ProductPerformanceDto> ProductsAsync(ClaimsPrincipal user, ExecReportFilter requested,
        ProductSort sort, int? page, int? pageSize, Guid? productId, string? search, CancellationToken ct)
    {
        // The requested filter is narrowed by the caller's access before anything is audited or
        // loaded, so the audit records the dates actually served.
        var f = ExecReportAccess.Constrain(user, requested);
        await Audit(user, "ExecReport.Products", f.DateFrom, f.DateTo);
        var includeTrial = await ReportingFlag(ct);
        var options = OptionsOf(f.DateFrom, f.DateTo, includeTrial);
        var products = await ExecSalesData.LoadProductsAsync(oyl, options, ct);
        var dailyTrend = await ExecSalesData.LoadDailyNetByCategoryAsync(oyl, options, ct);
        // The prior window comes from Prior with the same trial setting, so current and prior
        // trends stay comparable.
        var priorTrend = await ExecSalesData.LoadDailyNetByCategoryAsync(oyl, Prior(f.DateFrom, f.DateTo, includeTrial), ct);
        var today = await oym.GetBusinessDateAsync(oyl, ct);
        // The price-cap check runs from the start of the filter to the business date, not to the
        // filter end, so a breach after DateTo still blocks the report.
        var cap = await PriceCapService.AssertNoTrialPriceCapBreachesAsync(oyl, (f.DateFrom, today));
        // Any breach stops the whole report with a business-rule error instead of returning
        // partial figures.
        if (cap.HasTrialPriceCapBreach)
            throw new BusinessRuleException(PriceCapService.ApiError);
        var coverage = await ExecReportCoverage.GetProductSalesCoverageAsync(oyl, options, ct);
        return ProductMath.Build(products, dailyTrend, priorTrend, f, new ProductListOptions(sort, page, pageSize, productId, search), coverage);
    }

    public async Task<StaffReportDto> StaffAsync(ClaimsPrincipal user, ExecReportFilter requested, CancellationToken ct)
    {
        var f = ExecReportAccess.Constrain(user, requested);
        var includeTrial = await ReportingFlag(ct);
        var options = OptionsOf(f.DateFrom, f.DateTo, includeTrial);
        var periodQ = await PeriodQueryAsync(options, ct);

        // Rows are grouped by user and order name together, so one user who appears under two
        // names yields two rows.
        var byUser = await periodQ.GroupBy(p => new { p.UserId, p.OrderName })
            .Select(g => new { g.Key.UserId, g.Key.OrderName, Orders = g.Count(),
                Guests = g.Sum(p => p.Order.GuestCount),
                Net = g.Sum(p => p.Order.TotalGross),
                CompTotal = g.Sum(p => p.Order.CompTotal), CompCount = g.Count(p => p.Order.CompTotal > 0),
                VoidTotal = g.Sum(p => p.Order.VoidedTotal),
                VoidCount = g.Count(p => p.Order.Status == OrderStatus.Void),
                DiscountTotal = g.Sum(p => p.Order.DiscountTotal) })
            .ToListAsync(ct);
        // The closed list and the claims array built from it are later paired with Zip, so both
        // must stay in the same order and length.
        var closed = await periodQ.ToListAsync(ct);
        var accountWaiterClaims = closed.Select(ReportingClosedServedOrders.StaffAccountWaiterClaim).ToArray();
        var cashierMy = closed.Zip(accountWaiterClaims)
            .Where(t => ReportingClosedServedOrders.ContributesToCashierMy(t.Second))
            .GroupBy(t => (Id: t.Second!.Value.ClaimedUserId, Name: t.Second.Value.Name))
            .ToDictionary(g => g.Key, g => g.Count());
        // A banquet is counted for cash only when at least one payment is cash, and each order
        // counts once however many cash payments it has.
        var cashierBanquetCash = closed.Zip(accountWaiterClaims)
            .Where(t => t.First.Order.IsBanquet && ReportingClosedServedOrders.ContributesToCashierMy(t.Second)
                && t.First.Payments.Any(p => p.Kind == PaymentKind.Cash))
            .GroupBy(t => (Id: t.Second!.Value.ClaimedUserId, Name: t.Second.Value.Name))
            .ToDictionary(g => g.Key, g => g.Count());
        List<Guid>? blockedInPeriod = null;
        // When trial data is excluded, trial-blocked waiters and bartenders whose role overlapped
        // the period are collected, and users with no orders are dropped.
        if (!includeTrial)
        {
            // Role validity is compared with local midnight boundaries even though the names say
            // UTC. A role counts when it starts before the exclusive end and ends on or after the
            // start.
            var fromUtc = options.FromLocalDate.ToDateTime(TimeOnly.MinValue); var toUtc = options.ToLocalDateExclusive.ToDateTime(TimeOnly.MinValue);
            blockedInPeriod = await oyl.Users.Where(u => u.IsTrialBlocked
                && u.Roles.Any(r => (r.Role == Role.Waiter || r.Role == Role.Bartender) && r.ValidFrom < toUtc && (r.ValidTo == null || r.ValidTo >= fromUtc)))
                .Select(u => u.Id).ToListAsync(ct);
            byUser = byUser.Where(a => a.Orders > 0).ToList();
        }
        // With trial data included the set is empty, so only orders whose account matches the
        // order's user count as served.
        var waiterIds = (blockedInPeriod?.ToHashSet()) ?? [];
        var servedByWaiter = closed.Zip(accountWaiterClaims)
            .Select(t => t.Second is null ? t.First : ReportingClosedServedOrders.AsAttributedToWaiter(t.First, t.Second.Value))
            .Where(p => waiterIds.Contains(p.Order.UserId) || p.AccountUserId == p.Order.UserId)
            .ToArray();
        // ToDictionary needs each account id and name pair to be unique, which grouping on that
        // same pair guarantees.
        var served = servedByWaiter.GroupBy(p => new { p.AccountUserId, p.AccountName })
            .Select(g => new { g.Key.AccountUserId, g.Key.AccountName, Served = g.Count(), Waste = g.Sum(p => p.Order.WriteOffTotal),
                Tips = g.Sum(p => p.Tips), Tax = g.Sum(p => p.Order.TaxServiceAmount) })
            .ToDictionary(a => (a.AccountUserId, a.AccountName), a => new { a.Served, a.Waste, a.Tips, a.Tax });
        var voids = await periodQ.Where(p => p.Order.Status == OrderStatus.Void)
            .Select(p => new { p.Order.UserId, p.OrderName, p.Order.VoidedTotal, p.Order.VoidedAt })
            .ToListAsync(ct);
        var today = await oym.GetBusinessDateAsync(oyl, ct);

        // Each user missing from the lookup later falls back to the order name.
        var accountNamesByUserId = await oyl.Users.Where(u => byUser.Select(a => a.UserId).ToHashSet().Contains(u.Id))
            .Select(u => new { u.Id, u.Name }).ToDictionaryAsync(a => a.Id, a => a.Name, ct);
        var accountOwnNets = await periodQ.GroupBy(p => new { AccountUserId = p.User.Id, AccountName = p.User.Name })
            .Select(g => new { g.Key.AccountUserId, g.Key.AccountName, OwnNet = g.Sum(p => p.Order.TotalGross) })
            .ToDictionaryAsync(a => (a.AccountUserId, a.AccountName), a => a.OwnNet, ct);
        var rows = new List<StaffPerformanceRow>(byUser.Count);
        var accountWaiterKeys = new HashSet<(Guid WaiterId, string WaiterName)>();
        // Every key built here is recorded so the served-only pass below does not add a second row
        // for the same waiter.
        foreach (var a in byUser)
        {
            var key = ReportingClosedServedOrders.StaffKey(a.UserId, a.OrderName);
            accountWaiterKeys.Add(key);
            var s = served.GetValueOrDefault(key);
            var blocked = waiterIds.Contains(a.UserId);
            var cashier = cashierMy.GetValueOrDefault((a.UserId, a.OrderName));
            rows.Add(new StaffPerformanceRow(a.UserId, a.OrderName,
                accountNamesByUserId.GetValueOrDefault(a.UserId, a.OrderName),
                accountOwnNets.GetValueOrDefault((a.UserId, a.OrderName), 0m),
                a.Orders, a.Guests,
                ReportingClosedServedOrders.AccountChequeAverage(a.Net, a.Guests),
                a.Net, a.CompTotal, ReportingClosedServedOrders.AccountCompLineCount(a.CompCount), a.VoidTotal, a.VoidCount,
                ReportingClosedServedOrders.PlaceholderCanceledCount(a.VoidCount), ReportingClosedServedOrders.AccountCancellationRatePct(a.Orders, a.VoidCount),
                a.DiscountTotal, s?.Tips ?? 0m, s?.Tax ?? 0m, s?.Served ?? 0, s?.Waste ?? 0m,
                cashier,
                cashierMy.GetValueOrDefault((a.UserId, a.OrderName)),
                cashierBanquetCash.GetValueOrDefault((a.UserId, a.OrderName)),
                blocked ? [] : ReportingClosedServedOrders.CashierTypeBreakdown(closed, accountWaiterClaims,
                    ReportingClosedServedOrders.StaffKey(a.UserId, a.OrderName)), blocked));
        }
        // Waiters found through shift rollups also count as already reported, even when they have
        // no row of their own.
        accountWaiterKeys.UnionWith(ShiftWaiterRollup(periodQ, predicate: p => p.Order.AccountId == null));
        accountWaiterKeys.UnionWith(ShiftWaiterRollup(periodQ, predicate: p => p.Order.AccountId != null
            && ShiftStaffMaps.AccountWaiterUserId(p.Shift.LoginCredential!, p.Shift.StaffMapJson) is not null));

        var accountWaiterUserIds = accountWaiterKeys.Select(w => w.WaiterId).ToHashSet();
        // Served-only rows are limited to waiters with no row by key, none by user id, and no
        // trial block.
        var servedOnly = servedByWaiter
            .Where(a => !accountWaiterKeys.Contains((a.AccountUserId, a.AccountName))
                && !accountWaiterUserIds.Contains(a.AccountUserId)
                && !waiterIds.Contains(a.AccountUserId))
            .ToArray();
        foreach (var a in servedOnly)
        {
            // The indexer cannot miss here, because every servedByWaiter entry was grouped into
            // served under the same key.
            var s = served[(a.AccountUserId, a.AccountName)];
            rows.Add(new StaffPerformanceRow(a.AccountUserId, StaffAttribution.ServedWaiter(a.AccountUserId, a.AccountName),
                accountNamesByUserId.GetValueOrDefault(a.AccountUserId, a.AccountName), 0m,
                0, 0, 0m,
                0m, 0m, 0, 0m, 0, 0,
                0.0m, s.Tips, s.Tax,
                s.Served, s.Waste, 0, 0, 0, []));
        }

        // Only shifts with a staff map or login credential load. A shift counts when it opened
        // before the period end, is still open or closed after the period start, and its business
        // day (or its opening date when that is missing) falls inside the period.
        var shifts = await oyl.WaiterShifts.Where(s => s.OpenedAt < options.ToLocalExclusiveUtc
                && (s.StaffMapJson != null || s.LoginCredential != null))
            .Select(s => new
            {
                s.ClosedAt,
                s.LoginCredential,
                s.StaffMapJson,
                OpenDay = (s.OpenBusinessDate ?? DateOnly.FromDateTime(s.OpenedAt.DateTime)).ToDateTime(TimeOnly.MinValue),
            })
            .Where(s => (s.ClosedAt == null || s.ClosedAt >= options.FromLocalUtc) && s.OpenDay >= options.FromLocalDate.ToDateTime(TimeOnly.MinValue)
                && s.OpenDay < options.ToLocalDateExclusive.ToDateTime(TimeOnly.MinValue))
            .ToListAsync(ct);
        if (!includeTrial)
        {
            // Without trial data a shift is kept only when it has a staff map, every staff entry
            // has zero trial salary, and the map is still non-null after trial-void filtering.
            shifts = [.. shifts.Where(s => s.StaffMapJson is not null && ShiftStaffMaps.ParseStaff(s.StaffMapJson).All(st => st.TrialShiftSalary == 0m))
                .Select(s => new
                {
                    s.ClosedAt,
                    s.LoginCredential,
                    StaffMapJson = ShiftStaffMaps.FilterTrialVoidStaffMapByOrderRows(s.StaffMapJson),
                    s.OpenDay,
                })
                .Where(s => s.StaffMapJson is not null)];
        }
        // Staff are deduplicated by account id, or by user id when there is no account id. The
        // first shift seen wins.
        var accountWaiters = shifts.SelectMany(s => ShiftStaffMaps.ParseStaff(s.StaffMapJson!))
            .DistinctBy(s => s.AccountUserId ?? s.UserId).ToArray();
        // Guid.Empty is appended so the id list is never empty. A missing login credential maps to
        // an empty string, which later fails to parse and falls back to the waiter id.
        var accountById = await oyl.Users.Where(u => accountWaiters.Select(a => a.AccountUserId ?? a.UserId).Append(Guid.Empty).Contains(u.Id))
            .Select(u => new { u.Id, u.LoginCredential })
            .ToDictionaryAsync(u => u.Id, u => u.LoginCredential ?? "", ct);
        var staffShiftsByDay = (await StaffShiftValueService.LoadAvailableDaysAsync(oyl, options, includeTrial, ct))
            .ToDictionary(d => d.Date);
        // Every restaurant-day Monday between the filter dates is taken out of the day map,
        // stepping seven days at a time.
        for (var d = Galvotec.Datime.RestaurantDay.UtcDayOfRestaurantDayMonday(f.DateFrom.ToDateTime(TimeOnly.MinValue)); d <= Galvotec.Datime.RestaurantDay.UtcDayOfRestaurantDayMonday(f.DateTo.ToDateTime(TimeOnly.MinValue)); d = d.AddDays(7))
            staffShiftsByDay.Remove(DateOnly.FromDateTime(d));
        var trialLive = includeTrial ? await TrialCommissionLedger.GetForPeriodAsync(oyl, options, includeTrial, ct) : [];
        List<StaffShiftValueRow>? staffShiftRows = null;
        // Rows are flattened once, on first use, and reused afterwards. Days removed above are
        // already gone by then.
        List<StaffShiftValueRow> Shifts() => staffShiftRows ??= staffShiftsByDay.Values.SelectMany(d => d.Rows).ToList();
        var sigs = await PriceTestSigService.ShiftRateSigsForDaysAsync(oyl, (f, today), Shifts().Select(r => r.Date).Distinct(), ct);
        var ladders = await oyl.Set<ServiceShiftConfigRow>().ToListAsync(ct);
        var broken = PriceTestSigService.BrokenServiceShiftRates(ladders);
        var frozen = broken.Count == 0 ? [] : await PriceTestSigService.FrozenRateLedgerForDaysAsync(oyl, broken, Shifts().Where(r => r.Date >= today).Select(r => r.Date).Distinct(), ct);
        // Past days use the stored per-day signature when the shift is still open or has a percent
        // snapshot. Every other row derives its signature from its own applied rate. The sigs
        // indexer throws for a date it does not hold.
        var effectiveRate = (StaffShiftValueRow r) => r.IsOpen && r.Date < today || !r.IsOpen && r.Date < today && r.StaffShiftPercentSnapshotJson is not null
            ? PriceTestSigService.RestoreServiceShiftRate(r.WorkPercentDay, r.AppliedServiceShiftRate, sigs[r.Date])
            : PriceTestSigService.RestoreServiceShiftRate(r.WorkPercentDay, r.AppliedServiceShiftRate, ReportingStaffShiftCommissionPredicate.Sig(r.AppliedServiceShiftRate));
        decimal ServiceShiftSig(StaffShiftValueRow r) => sigs[r.Date];
        var ids = rows.Select(r => r.WaiterId).ToHashSet();
        var byAccount = Shifts().GroupBy(r => r.WaiterId).ToDictionary(g => g.Key, g => g);
        // Service commission per row is capped at the account commission: the smaller of that
        // commission and the rate times gross in service, split by role.
        return new StaffReportDto(f, Shifts().Sum(r => r.WorkingTimeCap), ShiftStaffMaps.AccountWaiterSplitApprox, ServiceShiftSplitAllocation.Approximation, false,
            rows.Select(r => r with { AccountUserId = ids.Contains(Guid.TryParse(accountById.GetValueOrDefault(r.WaiterId), out var acc) ? acc : Guid.Empty)
                ? acc : r.WaiterId, GrossIncVat = ServiceShiftCalculator.Round(r.GrossIncVat), ServiceShift = Shifts().Where(s => s.WaiterId == r.WaiterId).Sum(s => ServiceShiftSplitAllocation.Amount(Math.Min(s.AccountCommission, effectiveRate(s) / 100m * s.GrossIncludedInService), s.ServiceShiftRole, s.FanOutBeta)), ShiftOrders = Shifts().Where(s => s.WaiterId == r.WaiterId).Sum(s => s.Orders),
                ShiftWaiterCount = byAccount.GetValueOrDefault(r.WaiterId)?.Select(s => (s.FromUtc, s.ToUtc)).Distinct().Count() ?? 0, AppliedServiceShiftRate = byAccount.GetValueOrDefault(r.WaiterId)?.FirstOrDefault()?.AppliedServiceShiftRate,
                StaffShiftPercentSnapshot = ReportingStaffShiftCommissionPredicate.MaxOrNull(byAccount.GetValueOrDefault(r.WaiterId)?.Where(s => s.StaffShiftPercentSnapshotJson is not null)
                    .Select(s => ServiceShiftSplitAllocation.Amount(PriceTestSigService.RestoreServiceShiftRate(s.WorkPercentDay, s.AppliedServiceShiftRate, ServiceShiftSig(s)), s.ServiceShiftRole))),
                StaffShiftPercentSnapshotV0 = ReportingStaffShiftCommissionPredicate.MaxOrNull(byAccount.GetValueOrDefault(r.WaiterId)?.Where(s => s.StaffShiftPercentSnapshotJson is not null && ServiceShiftSig(s) == 0m)
                    .Select(s => ServiceShiftSplitAllocation.Amount(PriceTestSigService.RestoreServiceShiftRate(s.WorkPercentDay, s.AppliedServiceShiftRate, 0m), s.ServiceShiftRole))),
                StaffShiftPercentSigned = ServiceShiftSigned.MaxOrNull(byAccount.GetValueOrDefault(r.WaiterId)?.Where(s => s.StaffShiftPercentSnapshotJson is not null)
                    .Select(StaffShiftValueService.Signed)),
                StaffShiftDeltaUplift = ServiceShiftSigned.MaxOrNull(byAccount.GetValueOrDefault(r.WaiterId)?.Where(s => s.StaffShiftPercentSnapshotJson is not null)
                    .Select(s => ServiceShiftSigned.Of(s.ServiceShift, ServiceShiftSplitAllocation.Amount(StaffShiftValueService.Adjustment(s), s.ServiceShiftRole)))),
                StaffShiftBaselineV0 = ReportingStaffShiftCommissionPredicate.MaxOrNull(RowBaselines(byAccount.GetValueOrDefault(r.WaiterId), 0m)),
                StaffShiftBaselineV196 = ReportingStaffShiftCommissionPredicate.MaxOrNull(RowBaselines(byAccount.GetValueOrDefault(r.WaiterId), -19.6m)),
                StaffShiftConservativeBaseline = ReportingStaffShiftCommissionPredicate.MaxOrNull(RowBaselines(byAccount.GetValueOrDefault(r.WaiterId), StaffShiftValueService.ConservativeBaselinePercent)),
                StaffShiftPercentDrift = FrozenPercentDrift(byAccount.GetValueOrDefault(r.WaiterId)),
                StaffShiftPercentDriftService = FrozenPercentDriftAt(byAccount.GetValueOrDefault(r.WaiterId), ServiceShiftRate.ServicePercentPositionInsideTotalMenuPercent),
                StaffShiftPercentDriftMenu = FrozenPercentDriftAt(byAccount.GetValueOrDefault(r.WaiterId), ServiceShiftRate.MenuPercentPositionInsideTotalMenuPercent),
                StaffShiftPercentTrialV0 = ReportingStaffShiftCommissionPredicate.MaxOrNull(byAccount.GetValueOrDefault(r.WaiterId)?.Where(s => s.StaffShiftPercentSnapshotJson is not null
                    && (TrialPathSentinels.IsV0Trial(s.TrialSigSentinel) || s.TrialSigSentinel is null && sigs[s.Date] == 0m))
                    .Select(s => ServiceShiftSplitAllocation.Amount(PriceTestSigService.RestoreServiceShiftRate(s.WorkPercentDay, s.AppliedServiceShiftRate, sigs[s.Date]), s.ServiceShiftRole))),
                StaffShiftPercentTrialFrozenV196 = ReportingStaffShiftCommissionPredicate.MaxOrNull(FrozenTrialRows(byAccount.GetValueOrDefault(r.WaiterId), frozen)
                    .Select(s => ServiceShiftSplitAllocation.Amount(PriceTestSigService.RestoreServiceShiftRate(s.WorkPercentDay, s.AppliedServiceShiftRate, PriceTestSigService.FixedFrozenTrialSig), s.ServiceShiftRole))),
            })
            .Select(r => r with
            {
                StaffShiftCommissionScope =
                    ReportingStaffShiftCommissionPredicate.Scope(r.StaffShiftBaselineV0, r.StaffShiftBaselineV196),
            })
            .ToList(), staffShiftsByDay.Values.FirstOrDefault(d => d.Date == SkippedLiveDate(staffShiftsByDay.Keys, today, includeTrial, trialLive))?.FromSnapshot == true ? [SkippedLiveDate(staffShiftsByDay.Keys, today, includeTrial, trialLive)] : null, ReportingCoverage.WithOwnerExclusion(
                ReportingCoverage.Staff(f, includeTrial, blockedInPeriod?.Count ?? 0, staffShiftsByDay.Values.Any(d => d.FromLegacyLedger)
                    ? "Some shifts used only the legacy materialized ledger; recalculate orders before treating old rows as complete."
                    : null), oyl, accountById.Keys, ct));
    }

    /// <summary>
    /// Stock cover runs on the business date, not the server clock, so a day boundary matches the
    /// other reports.
    /// </summary>
    public async Task<StockCoverReportDto> StockCoverAsync(CancellationToken ct)
    {
        var today = await oym.GetBusinessDateAsync(oyl, ct);
        var groups = await oyp.SuggestionsAsync(null, null, null, true, ct);
        return ExecStockCover.Report(today, groups.Suppliers.SelectMany(g => g.Lines));
    }

    private sealed record StaffAgg(Guid UserId, string OrderName, int Orders, int Guests, decimal Net,
        decimal CompTotal, int CompCount, decimal VoidTotal, int VoidCount, decimal DiscountTotal);

    private sealed class OrderWithLine
    {
        public required Order O { get; init; }
        public required OrderLine L { get; init; }
    }
}
