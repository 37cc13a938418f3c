using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Galvotec.Pos.Server.Plans;

/// <summary>
/// Applies the license's plan limits: monthly order count, active product count, printers,
/// report history and cloud backup interval. Usage is cached briefly and drives the order notice.
/// </summary>
public sealed class PlanLimitService
{
    private readonly ServerLicense _license;
    private readonly TimeProvider _time;
    private readonly IMemoryCache _cache;
    private const string CacheKey = "plan.usage";

    // Updated whenever usage is recalculated; the notice is only read from here.
    private volatile string? _orderNotice;

    public PlanLimitService(ServerLicense license, TimeProvider time, IMemoryCache cache)
    {
        _license = license;
        _time = time;
        _cache = cache;
    }

    public bool Active => _license.Limits != null;

    /// <summary>
    /// Order limit notice from the last usage calculation; null when no plan limits apply.
    /// </summary>
    public string? OrderLimitNotice => Active ? _orderNotice : null;

    public async Task<PlanUsage?> UsageAsync(PosDbContext db, CancellationToken ct)
    {
        if (!Active)
        {
            return null;
        }

        if (_cache.TryGetValue(CacheKey, out PlanUsage? hit) && hit != null)
        {
            return hit;
        }

        return await RefreshUsageAsync(db, ct);
    }

    private async Task<PlanUsage?> RefreshUsageAsync(PosDbContext db, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;
        if (lim == null)
        {
            return null;
        }

        // Counting uses local time so the month boundary follows the server's local calendar
        // rather than UTC.
        DateTimeOffset local = _time.GetLocalNow();
        var from = CountFrom(lim, local);
        int products = await db.Products.CountAsync(p => p.IsActive, ct);

        // Closed orders with a non-zero total since the count start.
        int orders = await db.Orders.CountAsync(
            o => o.Status >= OrderStatus.Closed && o.ClosedAt >= from && o.TotalAmount > 0, ct);

        var usage = new PlanUsage(products, orders, from, NextReset(local));
        // Cached for one minute, so notices and soft-limit checks can trail the true count by up
        // to that long.
        _cache.Set(CacheKey, usage, TimeSpan.FromMinutes(1));
        // The notice is refreshed here and nowhere else, so it stays stale until usage is
        // recalculated.
        _orderNotice = Banner(lim, usage, _time.GetUtcNow().UtcDateTime).OrderNotice;
        return usage;
    }

    /// <summary>
    /// Order notice and banner text for the current usage: limit reached, warning level,
    /// soft limit exceeded, or the upcoming switch to hard limits.
    /// </summary>
    public static (string? OrderNotice, string? Banner) Banner(PlanLimits lim, PlanUsage usage, DateTime nowUtc)
    {
        // Limit shown in warning and transition notices; the hard-limit checks below use
        // MonthlyOrderLimit directly.
        int limit = lim.EffectiveMonthlyLimit;
        // Checks run in priority order and the first match wins, so a reached hard limit hides the
        // warning, soft-limit and transition notices. Without a next reset date this branch is
        // skipped even at the limit.
        if (lim.MonthlyOrderLimit > 0 && lim.HardLimitsActive(nowUtc)
            && usage.OrdersThisMonth >= lim.MonthlyOrderLimit && usage.NextReset is { } reset)
        {
            return (PlanUsage.OrderLimitReachedNotice(lim.MonthlyOrderLimit, reset),
                PlanUsage.LimitReachedNotice(reset));
        }

        // Warns at OrderWarnAt or above regardless of whether hard limits are active yet, e.g. a
        // limit of 500 with a warning at 450 shows the warning from order 450.
        if (lim.MonthlyOrderLimit > 0 && lim.OrderWarnAt > 0 && usage.OrdersThisMonth >= lim.OrderWarnAt)
        {
            return (PlanUsage.OrderWarnNotice(usage.OrdersThisMonth, limit), null);
        }

        // The soft limit only produces a notice when no hard monthly limit is set, and only once
        // the count goes strictly past it.
        if (lim.MonthlyOrderLimit <= 0 && lim.MonthlyOrderSoftLimit > 0
            && usage.OrdersThisMonth > lim.MonthlyOrderSoftLimit)
        {
            return (PlanUsage.OrderLimitNotice(lim.MonthlyOrderSoftLimit), null);
        }

        // The transition notice is shown only before the hard-limit switch and only while no
        // full-access period is recorded.
        if (lim.OrderLimitHardFrom is { } hardFrom && nowUtc < hardFrom && lim.FullAccessUntil == null)
        {
            // hardFrom is treated as UTC and shown in the server's local time.
            return (PlanUsage.TransitionNotice(
                new DateTimeOffset(DateTime.SpecifyKind(hardFrom, DateTimeKind.Utc)).ToLocalTime(),
                limit, PlanLimits.Karar209Defaults.MaxProducts), null);
        }

        return (null, null);
    }

    /// <summary>
    /// Rejects opening a new order once the monthly order limit is reached while hard limits are active.
    /// </summary>
    public async Task EnsureCanOpenOrderAsync(PosDbContext db, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;

        // Without a positive monthly limit and active hard limits, opening an order is never
        // blocked.
        if (lim is not { MonthlyOrderLimit: > 0 } || !lim.HardLimitsActive(_time.GetUtcNow().UtcDateTime))
        {
            return;
        }

        // Bypasses the cache so the block uses a fresh count rather than one up to a minute old.
        PlanUsage? usage = await RefreshUsageAsync(db, ct);

        if (usage == null || usage.OrdersThisMonth < lim.MonthlyOrderLimit)
        {
            return;
        }

        // Falls back to the first of next local month if usage has no reset date.
        var reset = usage.NextReset ?? ToLocalMonthStart(_time.GetLocalNow()).AddMonths(1);
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        // Arguments are the limit, the reset date formatted in Turkish culture, and a fixed vendor
        // name, in that order.
        throw new Core.Common.DomainException(
            "MONTHLY_ORDER_LIMIT",
            new object[]
            {
                lim.MonthlyOrderLimit,
                reset.ToString("dd MMMM yyyy", culture),
                "Vendor",
            });
    }

    /// <summary>
    /// Maximum number of printers for the package; null means no limit.
    /// </summary>
    public int? PrinterLimit
    {
        get
        {
            LicenseStatus status = _license.Current;

            // When plan limits exist they decide alone; license rights are consulted only when
            // there are none.
            if (status.Limits is { } lim)
            {
                // Uses the time the status was evaluated when present, else the current UTC time.
                if (lim.MaxPrinters is { } max
                    && lim.HardLimitsActive(status.EvaluatedAt ?? _time.GetUtcNow().UtcDateTime))
                {
                    return max;
                }

                return null;
            }

            // Rights-based printer caps do not apply during a trial.
            if (_license.Rights is { Printers: > 0 } rights && !status.IsTrial)
            {
                return rights.Printers;
            }

            return null;
        }
    }

    /// <summary>
    /// Drops the cached usage so the next read recalculates it.
    /// </summary>
    public void Invalidate() => _cache.Remove(CacheKey);

    /// <summary>
    /// Rejects adding products when the active count plus <paramref name="adding"/> exceeds the package limit.
    /// </summary>
    public async Task EnsureCanAddProductsAsync(PosDbContext db, int adding, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;

        // Non-positive additions never fail and leave the cache untouched.
        if (lim is not { MaxProducts: > 0 } || adding <= 0)
        {
            return;
        }

        int active = await db.Products.CountAsync(p => p.IsActive, ct);

        if (active + adding > lim.MaxProducts)
        {
            throw new Core.Common.DomainException("PACKAGE_PRODUCT_LIMIT", lim.MaxProducts);
        }

        // Drops cached usage so the next read counts the products about to be added.
        Invalidate();
    }

    /// <summary>
    /// Checks the pending product changes before saving: added active products and products
    /// switched to active count up, products switched to inactive count down.
    /// </summary>
    public async Task EnsureProductLimitAsync(PosDbContext db, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;

        if (lim is not { MaxProducts: > 0 })
        {
            return;
        }

        int added = 0, removed = 0;

        // Only tracked, unsaved Product entries are inspected; deletions are not counted as
        // removals.
        foreach (var e in db.ChangeTracker.Entries<Product>())
        {
            bool cur = e.Entity.IsActive;

            switch (e.State)
            {
                case EntityState.Added when cur:
                    added++;
                    break;
                case EntityState.Modified:
                    // Reads the value loaded from the database to tell a real activation from an
                    // edit to an already active product.
                    var was = (bool)e.OriginalValues[nameof(Product.IsActive)]!;

                    if (cur && !was)
                    {
                        added++;
                    }
                    else if (!cur && was)
                    {
                        removed++;
                    }
                    break;
            }
        }

        // A batch that only deactivates or edits products is never rejected.
        if (added == 0)
            return;

        // The database count excludes pending changes, so removals are subtracted and additions
        // added, e.g. 98 active, 3 deactivated and 5 activated gives 100.
        int active = await db.Products.CountAsync(p => p.IsActive, ct);

        if (active - removed + added > lim.MaxProducts)
            throw new Core.Common.DomainException("PACKAGE_PRODUCT_LIMIT", lim.MaxProducts);

        Invalidate();
    }

    /// <summary>
    /// Whether this month's orders exceed the package's soft order limit.
    /// </summary>
    public async Task<bool> OrderLimitExceededAsync(PosDbContext db, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;

        if (lim is not { MonthlyOrderSoftLimit: > 0 })
        {
            return false;
        }

        PlanUsage? usage = await UsageAsync(db, ct);

        // Soft limit is exceeded only strictly above the value, using possibly cached usage.
        return usage is not null && usage.OrdersThisMonth > lim.MonthlyOrderSoftLimit;
    }

    /// <summary>
    /// Earliest report day the package allows; null when report history is unlimited.
    /// </summary>
    public DateOnly? EarliestReportDay(DateOnly today)
    {
        PlanLimits? lim = _license.Limits;

        // Inclusive of today: 30 history days on the 30th of a month gives the 1st.
        return lim is not { ReportHistoryDays: > 0 }
            ? null
            : today.AddDays(-(lim.ReportHistoryDays - 1));
    }

    /// <inheritdoc cref="EarliestReportDay"/>
    public async Task<DateOnly?> EarliestReportDayAsync(PosDbContext db, BusinessClock clock, CancellationToken ct)
    {
        PlanLimits? lim = _license.Limits;

        return lim is not { ReportHistoryDays: > 0 }
            ? null
            : EarliestReportDay(await clock.GetBusinessDateAsync(db, ct));
    }

    /// <summary>
    /// Rejects a requested report day that lies before the earliest day the package allows.
    /// </summary>
    public async Task EnsureReportDayAsync(DateOnly? day, PosDbContext db, BusinessClock clock, CancellationToken ct)
    {
        // A missing day or unlimited history never throws.
        if (day is not { } d || _license.Limits is not { ReportHistoryDays: > 0 } lim)
        {
            return;
        }

        if (await EarliestReportDayAsync(db, clock, ct) is { } earliest && d < earliest)
        {
            throw new Core.Common.DomainException("REPORT_HISTORY_LIMIT", lim.ReportHistoryDays);
        }
    }

    /// <summary>
    /// Moves the start of a report range forward to the earliest allowed day.
    /// </summary>
    public (DateOnly From, DateOnly To) ClampReportRange(DateOnly from, DateOnly to, DateOnly today)
    {
        if (EarliestReportDay(today) is not { } earliest || from >= earliest)
        {
            return (from, to);
        }

        // A range ending before the earliest day collapses to that single day.
        return (earliest, to < earliest ? earliest : to);
    }

    /// <summary>
    /// Days between cloud backups set by the package; null means the normal schedule.
    /// </summary>
    public int? CloudBackupIntervalDays
    {
        get
        {
            PlanLimits? lim = _license.Limits;

            return lim is { CloudBackupIntervalDays: > 0 }
                ? lim.CloudBackupIntervalDays
                : null;
        }
    }

    // Start of order counting: the local month start, or the end of full access if that is later.
    public static DateTimeOffset CountFrom(PlanLimits lim, DateTimeOffset localNow)
    {
        DateTimeOffset monthStart = ToLocalMonthStart(localNow);

        if (lim.FullAccessUntil is not { } until)
        {
            return monthStart;
        }

        // FullAccessUntil is treated as UTC and moved into the local offset before comparing.
        var from = new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc))
            .ToOffset(localNow.Offset);

        // The later of the two wins, so orders made under full access this month never count.
        return from > monthStart ? from : monthStart;
    }

    /// <summary>
    /// First day of the month at midnight, in the offset of <paramref name="localNow"/>.
    /// </summary>
    internal static DateTimeOffset ToLocalMonthStart(DateTimeOffset localNow) =>
        new(localNow.Year, localNow.Month, 1, 0, 0, 0, localNow.Offset);

    internal static DateTimeOffset NextReset(DateTimeOffset localNow) =>
        ToLocalMonthStart(localNow).AddMonths(1);
}
