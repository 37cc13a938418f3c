/*
 * Gathers executive dashboard alert inputs and hands them to ExecAlertComposer as one
 * ExecAlertFacts record. Stock-cover counts come from purchasing suggestions only when the
 * Inventory module is licensed. Cost increases need both cost access and that module, while margin
 * declines need cost access alone. Cancellation and loss rates are taken for the current and
 * previous periods, and today's cash shortage figures are added whatever the license or access.
 */
using System.Security.Claims;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Reporting;

public sealed partial class ExecReportService
{
    public async Task<IReadOnlyList<ExecAlertDto>> GetAlertsAsync(
        bool costAccess, DateOnly today,
        IReadOnlyList<ExecSalesData.ProductAgg> curAggs, IReadOnlyList<ExecSalesData.ProductAgg> prevAggs,
        ExecPeriodData cur, ExecPeriodData prev, PeriodKpisDto kpi, CancellationToken ct)
    {
        // ── Uyarı girdileri: stok + fiyat artışı + marj düşüşü + iptal oranı kıyası +
        //    kasa açığı. Her blok kendi izninde ──
        var inventory = _license.Has(LicenseModule.Inventory);
        // These counts stay zero when Inventory is not licensed, so the composer gets zeros rather
        // than missing values.
        int stockUrgent = 0, stockSoon = 0, stockOver = 0;
        if (inventory)
        {
            var sug = await _purchasing.SuggestionsAsync(null, null, null, true, ct);
            // Suggestions come grouped per supplier, and flattening yields one entry per suggested
            // line.
            var lines = sug.Suppliers.SelectMany(g => g.Lines).ToList();
            var stockRows = lines.Select(l => ExecStockCover.Map(l, today)).ToList();
            stockUrgent = stockRows.Count(r => r.State == StockCoverState.Urgent);
            stockSoon = stockRows.Count(r => r.State == StockCoverState.Soon);
            // Unlike the two counts above, this reads each line's own stock status instead of the
            // cover state mapped for today.
            stockOver = lines.Count(l => l.Status is StockLevelStatus.Critical or StockLevelStatus.Out);
        }
        var priceMoves = costAccess && inventory ? await GetCostIncreasesAsync(today, ct) : Array.Empty<(string, decimal)>();
        var marginDrops = costAccess ? MarginDeclines(curAggs, prevAggs) : Array.Empty<(string, decimal, decimal)>();

        var cash = await _cash.GetAsync(today, ct);
        // Previous rates are null when there is nothing to compare. With 0 completed and 3
        // cancelled prior orders, the previous cancel rate is still computed but the previous loss
        // rate is null.
        return ExecAlertComposer.Compose(new ExecAlertFacts
        {
            InventoryEnabled = inventory,
            UrgentStockItems = stockUrgent,
            SoonStockItems = stockSoon,
            CriticalStockItems = stockOver,
            CostIncreases = priceMoves,
            MarginDrops = marginDrops,
            CancelRatePercent = CancellationRatePct(cur.CancelledOrders, cur.OrderCount),
            OrderCount = cur.OrderCount + cur.CancelledOrders,
            PreviousCancelRatePercent = (prev.OrderCount + prev.CancelledOrders) > 0
                ? CancellationRatePct(prev.CancelledOrders, prev.OrderCount) : null,
            LossPercent = LossRatePct(cur),
            PreviousLossPercent = prev.OrderCount > 0 ? LossRatePct(prev) : null,
            CashShortageThisMonth = cash.ShortageThisMonth,
            CashShortageTopUser = cash.ShortageTopUser,
            CashOverThresholdSessions = cash.OverThresholdSessions,
            CashThreshold = cash.Threshold,
            HasCostData = kpi.HasCostData,
            HasCostAccess = costAccess
        });
    }
}
