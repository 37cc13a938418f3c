using Galvotec.Pos.Contracts.Insights;
using Galvotec.Pos.Contracts.MultiBranch;
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Cashier;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Products;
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
    public async Task<(InsightsDayClose Day, InsightsDayCloseExtras Extras)?> GetDayAsync(
        DateOnly day, CancellationToken ct = default)
    {
        var bd = await _db.BusinessDays.AsNoTracking().FirstOrDefaultAsync(b => b.Date == day, ct);
        // A day with no BusinessDay row yields null instead of an empty snapshot.
        if (bd == null) return null;

        var settings = await _settings.GetAsync(_db, ct);
        var eod = await _reports.GetEndOfDayAsync(day, ct);

        // Trial-period days pass false here, which changes how the hourly, channel and staff
        // extras are loaded.
        var (hourly, channels) = await LoadHourlyAndChannelsAsync(day, !eod.IsTrialPeriod, ct);
        var links = await LoadCrossBranchLinksAsync(ct);
        var staffExtras = await LoadStaffExtrasAsync(day, !eod.IsTrialPeriod, ct);
        // Products are capped at 1000 entries; the category lookup and both product lists use this
        // same capped list.
        var products = eod.ProductSales.Take(1000).ToList();
        var categoryMap = await LoadCategoryMapAsync(products.Select(p => p.ProductId), ct);

        // Stok maliyet özeti (lisans modülü yoksa atlanır → null).
        InsightsDayStock? stock = null;
        if (_license.Has(LicenseModule.Inventory))
        {
            var dayMovements = await _db.StockMovements.AsNoTracking()
                .Where(m => m.BusinessDate == day)
                .GroupBy(m => m.Type)
                .Select(g => new { Type = g.Key, Cost = g.Sum(m => m.TotalCost) })
                .ToDictionaryAsync(x => x.Type, x => x.Cost, ct);

            // Movement types absent on the day count as 0, so an empty day yields zero costs
            // rather than a missing key.
            decimal Total(params StockMovementType[] types) =>
                types.Sum(t => dayMovements.TryGetValue(t, out var cost) ? cost : 0m);

            InsightsStockState stockState = await LoadStockStateAsync(day, false, ct);
            InsightsDayStock item = new InsightsDayStock();
            // Consumption movements are summed as negatives, so the sign is flipped to report
            // costs as positive amounts.
            item.SalesCost = -Total(StockMovementType.SaleConsumption);
            item.CompCost = -Total(StockMovementType.IkramConsumption);
            // Opening intake is counted together with waste in this figure, so changing the type
            // list shifts the reported waste cost.
            item.WasteCost = -Total(StockMovementType.Waste, StockMovementType.OpeningIntake);
            // Purchases and count adjustments keep their stored sign; a negative count adjustment
            // lowers the net.
            item.PurchasesNet = Total(StockMovementType.Purchase)
                + Total(StockMovementType.InventoryCountAdjustment);
            item.ClosingStockValue = stockState.StockValue;
            item.CriticalItemCount = stockState.CriticalItemCount;
            stock = item;
        }

        InsightsDayClose insightsDayClose = new InsightsDayClose();
        insightsDayClose.BusinessDate = day;
        insightsDayClose.ClosedAt = bd.ClosedAt;
        insightsDayClose.DayReportHash = bd.ReportHash;
        insightsDayClose.FiscalZReportNo = bd.FiscalZReportNo;
        insightsDayClose.DayStartHour = settings.BusinessDayStartHour;
        // The offset is taken from the current clock, not from the closed day, so it reflects the
        // zone at build time.
        DateTimeOffset now = _clock.Now;
        insightsDayClose.UtcOffsetMinutes = (int)now.Offset.TotalMinutes;
        insightsDayClose.Currency = eod.Currency;
        insightsDayClose.BusinessName = settings.RestaurantName;
        insightsDayClose.IsTrialPeriod = eod.IsTrialPeriod;
        insightsDayClose.Sales = BuildSales(eod);
        insightsDayClose.Payments = BuildPayments(eod);
        insightsDayClose.Products = products.Select(p => new BranchProductSales
        {
            ProductId = p.ProductId,
            ProductName = p.ProductName,
            Quantity = p.Quantity,
            Total = p.Total,
            CrossBranchId = (links.TryGetValue(p.ProductId, out Guid value) ? value : null),
            CategoryName = (categoryMap.TryGetValue(p.ProductId, out string? value2) ? value2 : null)
        }).ToList();
        insightsDayClose.TaxBreakdown = BuildTaxBreakdown(eod);
        insightsDayClose.Hourly = hourly;
        insightsDayClose.Channels = channels;
        insightsDayClose.OrderTypes = BuildOrderTypes(eod);
        insightsDayClose.Staff = await LoadStaffLinesAsync(
            day,
            eod,
            settings.BusinessDayStartHour,
            false,
            staffExtras.Keys,
            ct);
        insightsDayClose.Stock = stock;
        // Cash sessions are capped with the staff limit, so raising MaxStaff also admits more
        // sessions.
        insightsDayClose.CashSessions = eod.CashSessions.Take(MaxStaff)
            .Select(MapCashSession).ToList();

        return (insightsDayClose, new InsightsDayCloseExtras
        {
            ProductCategories = products
                .Select(p => categoryMap.TryGetValue(p.ProductId, out string? name) ? name : string.Empty)
                .ToList(),
            Staff = BuildStaffExtras(staffExtras, new Dictionary<Guid, DateTimeOffset>()),
            SupplierPayments = await LoadSupplierPaymentsAsync(day, ct)
        });
    }
}
