using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Composes an <see cref="InsightsLiveSnapshot"/> for one business day. The data is gathered with
/// a few aggregate queries over the operational database and the existing end-of-day report.
/// No documents, only summaries.
/// </summary>
public sealed partial class InsightsSnapshotBuilder
{
    /// <summary>
    /// Returns the compact snapshot and the heavier extras as a pair. The caller merges the extras
    /// onto the snapshot.
    /// </summary>
    public async Task<(InsightsLiveSnapshot Live, InsightsLiveExtras Extras)> BuildLiveWithExtrasAsync(
        InsightsFiscalHealth fiscal, CancellationToken ct)
    {
        var settings = await _settings.GetAsync(_db, ct);
        // The business day is resolved once, and every query below filters on this same value. A
        // rollover during the build therefore cannot split the snapshot across two days.
        var day = await _clock.GetBusinessDateAsync(_db, ct);
        // The end-of-day report supplies sales, payments, products, cash sessions, open-order
        // totals and the trial flag, so those figures match the report itself.
        var live = await _reports.EndOfDayAsync(day, ct);

        var closed = !live.IsTrialPeriod;
        // Un-bucketed hourly totals + channel totals — shared with the history snapshot so live and
        // history never drift.
        var (hourly, channels) = await BuildSnapshotAsync(day, closed, ct);

        // Open-order *tables* — distinct tables with open orders.
        var openTableCount = await _db.Orders.AsNoTracking()
            .Where(o => o.BusinessDate == day && (o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyPaid)
                        && o.TableId != null)
            .Select(o => o.TableId)
            .Distinct()
            .CountAsync(ct);

        var links = await LoadCentralProductMapAsync(ct);
        // One timestamp serves as GeneratedAt and as the reference time for purchasing and expiry,
        // so those sections agree with the snapshot's own time.
        var now = _time.GetUtcNow();
        // The keys of this result are also passed to BuildStaffLinesAsync below, so both staff views cover
        // the same people.
        var staffExtra = await StaffTotals(day, closed, ct);
        // The day start hour is passed in so activity is placed within the business day rather
        // than the calendar day.
        var staffFinancial = await LoadDashboardKitchenReadyInfoAsync(day, settings.BusinessDayStartHour, ct);

        // This keeps the report's own ordering. Take returns fewer items, or none, when the report
        // has fewer.
        var topProducts = live.ProductSales.Take(TopProductCount).ToList();
        var registers = live.CashSessions.Take(TopProductCount).ToList();
        // Ids are collected first so the query below can translate Contains into a single IN
        // filter.
        var registerIds = registers.Select(r => r.SessionId).ToList();
        // Sessions not found in the database produce null in RegisterOpenedAt. The list stays
        // parallel to Registers.
        var openedAt = await _db.CashRegisterSessions.AsNoTracking()
            .Where(c => registerIds.Contains(c.Id))
            .Select(c => new { c.Id, c.OpenedAt })
            .ToDictionaryAsync(c => c.Id, c => c.OpenedAt, ct);                 // open-session age per register
        // Products with no category entry get null in TopProductCategories. This keeps that list
        // index-aligned with TopProducts.
        var categories = await LoadProductCatalogAsync(topProducts.Select(p => p.ProductId), ct);

        var snapshot = new InsightsLiveSnapshot
        {
            SnapshotId = Guid.NewGuid(),
            GeneratedAt = now,
            BusinessDate = day,
            IsDayClosed = live.IsDayClosed,
            DayStartHour = settings.BusinessDayStartHour,
            UtcOffsetMinutes = (int)_clock.Now.Offset.TotalMinutes,
            Currency = live.Currency,
            BusinessName = settings.RestaurantName,
            AppVersion = ServerVersion.Informational,
            IsTrialPeriod = live.IsTrialPeriod,
            Sales = MapSales(live),
            Payments = MapPaymentTotals(live),
            Hourly = hourly,
            Open = new InsightsOpenOrders { OpenOrderCount = live.OpenOrderCount, OpenTableCount = openTableCount, OpenAmount = live.OpenOrdersTotal },
            TopProducts = topProducts.Select(p => MapProductSales(p, links)).ToList(),
            Channels = channels,
            OrderTypes = MapOrderTypes(live),
            Stock = await BuildStockStateAsync(day, true, ct),
            Staff = await BuildStaffLinesAsync(live, day, staffExtra.Keys, true, settings.BusinessDayStartHour, ct),
            Cash = new InsightsCashState
            {
                AnyOpen = live.CashSessions.Any(c => c.Status == CashSessionStatus.Open),
                Registers = registers.Select(MapCashRegister).ToList(),
            },
            Health = new InsightsHealth
            {
                Fiscal = fiscal,
                Printer = await BuildPrinterHealthAsync(ct),
                Delivery = GetDeliveryHealth(),
            },
        };

        // Extras (heavier reads + carrier entities) merged onto the compact snapshot in the
        // publisher's body — returned beside the snapshot as the second result.
        var extras = new InsightsLiveExtras
        {
            TaxBreakdown = MapTaxRates(live),
            TopProductCategories = topProducts.Select(p => categories.TryGetValue(p.ProductId, out var c) ? c : null).ToList(), // parallel to TopProducts
            Staff = BuildStaffExtras(staffExtra, staffFinancial),
            RegisterOpenedAt = registers.Select(r => openedAt.TryGetValue(r.SessionId, out var a) ? a : (DateTimeOffset?)null).ToList(),
            Purchasing = await BuildPurchasingAsync(now, ct),                                  // reorder suggestions
            ExpiringItems = await ReadExpiringSoonAlertsAsync(now, ct),                            // stock nearing expiry
            FiscalCancellations = await ReadFiscalCancellationsAsync(day, ct),                 // cancels of this day
            SupplierPayments = await BuildSupplierPaymentsAsync(day, ct),                       // supplier payments of this day
            FiscalReturns = await ReadFiscalReturnsAsync(day, ct),                             // returns of this day
        };
        return (snapshot, extras);
    }
}
