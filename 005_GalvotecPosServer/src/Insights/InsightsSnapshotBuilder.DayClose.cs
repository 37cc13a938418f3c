/*
 * Builds the end-of-day payload for one business day. It loads that day's BusinessDay row, the
 * settings and the end-of-day report. It then combines hourly and channel snapshots, staff totals,
 * product lines with central links and categories, optional stock costs and cash sessions into an
 * InsightsDayClose. Category names, staff extras and supplier payments come back beside it in
 * InsightsDayCloseExtras. When no BusinessDay exists for the date, the whole result is null, so
 * callers must handle that case.
 */
using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Panele gönderilecek tek bir BusinessDay snapshot'ı üretir —
/// ürünler/saat/kanal/personel/kasa/stok/tedarikçi.
/// </summary>
public sealed partial class InsightsSnapshotBuilder
{
    public async Task<(InsightsDayClose Close, InsightsDayCloseExtras Extras)?> BuildDayCloseWithExtrasAsync(
        DateOnly day, CancellationToken ct = default)
    {
        var bd = await _db.BusinessDays.AsNoTracking().FirstOrDefaultAsync(b => b.Date == day, ct);
        // With no row for the date, nothing is queried further and null is returned instead of an
        // exception.
        if (bd == null) return null;

        var settings = await _settings.GetAsync(_db, ct);
        var eod = await _reports.EndOfDayAsync(day, ct);

        // The report's trial flag is passed negated, so the snapshot and staff totals receive true
        // only outside the trial period.
        var (hourly, channels) = await BuildSnapshotAsync(day, !eod.IsTrialPeriod, ct);
        var links = await LoadCentralProductMapAsync(ct);
        var staffExtras = await StaffTotals(day, !eod.IsTrialPeriod, ct);
        // Product lines are capped at the first 1000. The same list feeds both Products and
        // ProductCategories, which keeps the two lists index-aligned.
        var products = eod.ProductSales.Take(1000).ToList();
        var categoryMap = await LoadProductCatalogAsync(products.Select(p => p.ProductId), ct);

        // Stok maliyet özeti (lisans modülü yoksa atlanır → null).
        InsightsDayStock? stock = null;
        if (_license.Has(LicenseModule.Inventory))
        {
            // Costs are summed per movement type in the database, so a type with no movements that
            // day is simply absent from the dictionary.
            var dayMovements = await _db.StockMovements.AsNoTracking()
                .Where(m => m.BusinessDate == day)
                .GroupBy(m => m.Type)
                .Select(g => new { Type = g.Key, Cost = g.Sum(m => m.TotalCost) })
                .ToDictionaryAsync(x => x.Type, x => x.Cost, ct);

            // Absent types count as 0; for example, a day with no Waste or Opening rows gives a
            // WasteCost of 0.
            decimal Total(params StockMovementType[] types) =>
                types.Sum(t => dayMovements.TryGetValue(t, out var cost) ? cost : 0m);

            InsightsStockState stockState = await BuildStockStateAsync(day, false, ct);
            // The Sale, Comp, Waste and Opening sums are negated, so a stored total of -120
            // becomes 120. Purchase and CountAdjustment sums keep their sign and are added
            // together.
            stock = new InsightsDayStock
            {
                SalesCost = -Total(StockMovementType.Sale),
                CompCost = -Total(StockMovementType.Comp),
                WasteCost = -Total(StockMovementType.Waste, StockMovementType.Opening),
                PurchasesNet = Total(StockMovementType.Purchase)
                    + Total(StockMovementType.CountAdjustment),
                ClosingStockValue = stockState.StockValue,
                CriticalItemCount = stockState.CriticalItemCount,
            };
        }

        DateTimeOffset now = _clock.Now;
        InsightsDayClose insightsDayClose = new InsightsDayClose
        {
            BusinessDate = day,
            ClosedAt = bd.ClosedAt,
            DayReportHash = bd.ReportHash,
            FiscalZReportNo = bd.FiscalZReportNo,
            DayStartHour = settings.BusinessDayStartHour,
            UtcOffsetMinutes = (int)now.Offset.TotalMinutes,
            Currency = eod.Currency,
            BusinessName = settings.RestaurantName,
            IsTrialPeriod = eod.IsTrialPeriod,
            Sales = MapSales(eod),
            Payments = MapPaymentTotals(eod),
            Products = products.Select(p => MapProductSales(p, links)).ToList(),
            TaxBreakdown = MapTaxRates(eod),
            Hourly = hourly,
            Channels = channels,
            OrderTypes = MapOrderTypes(eod),
            Staff = await BuildStaffLinesAsync(
                eod,
                day,
                staffExtras.Keys,
                false,
                settings.BusinessDayStartHour,
                ct),
            Stock = stock,
            CashSessions = eod.CashSessions.Take(MaxStaff)
                .Select(MapCashRegister).ToList(),
        };

        return (insightsDayClose, new InsightsDayCloseExtras
        {
            ProductCategories = products
                .Select(p => categoryMap.TryGetValue(p.ProductId, out string? name) ? name : string.Empty)
                .ToList(),
            Staff = BuildStaffExtras(staffExtras, new Dictionary<Guid, DateTimeOffset>()),
            SupplierPayments = await BuildSupplierPaymentsAsync(day, ct)
        });
    }
}
