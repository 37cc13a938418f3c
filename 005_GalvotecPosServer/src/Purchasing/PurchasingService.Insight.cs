/*
 * Read-only purchasing queries: loading a purchase draft with its stock items, warehouse names and
 * the caller's stock-manage permission into a DTO; building a one-item insight from the same
 * forecast path as purchase suggestions; checking that a warehouse id is active; and reading the
 * highest stock movement sequence as a version number. The insight loads a profile for one item,
 * runs Forecast on it and maps its statistics, demand and suggestion into a single DTO.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    /// <summary>Целта на поръчката да е склад; иначе DomainException.</summary>
    private async Task RequireWarehouse(Guid id, CancellationToken ct)
    {
        // Only active warehouses count, so an inactive id and an unknown id throw the same error
        // code.
        var exists = await this.db.Warehouses.AnyAsync(
            w => w.Id == id && w.IsActive, ct);
        if (!exists) throw new DomainException("stock_warehouse_invalid");
    }

    public async Task<PurchaseDraftDto> GetDraftAsync(Guid id, CancellationToken ct)
    {
        // Lines are included because the item lookup below needs their StockItemId values; a
        // missing draft throws NotFoundException with the purchase code.
        var draft = await this.db.Set<PurchaseDraft>().AsNoTracking().Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new NotFoundException(OperationCodes.PurchaseNotFound, id);
        // Distinct keeps the IN list short when several lines share an item, and the dictionary
        // then gives each line its item from one query.
        var itemIds = draft.Lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await this.db.StockItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        // The context is used here only to check StockManage, which is passed on to the DTO
        // mapping.
        var op = await this.contexts.CreateAsync(OperationCodes.PurchaseView, false, ct);
        var names = await this.LoadWarehouseNamesAsync(ct);
        return await this.ToDraftDtoAsync(draft, items, names, op.Has(Permission.StockManage), ct);
    }

    /// <summary>
    /// Пълна история за един продукт — същият сорс и прозорец като прогнозата.
    /// Чиста проекция: нищо не се пише.
    /// `days == null` — 60 дни; иначе 7..120.
    /// </summary>
    public async Task<PurchaseInsightDto> InsightAsync(
        Guid stockItemId, int? days, CancellationToken ct)
    {
        // For example null gives 60, 3 becomes 7 and 200 becomes 120.
        var windowDays = Math.Clamp(days ?? 60, 7, 120);
        var profile = await this.LoadAsync(stockItemId, windowDays, ct);
        // The profile is loaded for this one item, so its first row is that item; an empty profile
        // is reported as item not found.
        var row = profile.Items.FirstOrDefault()
            ?? throw new NotFoundException(OperationCodes.StockItemNotFound, stockItemId);
        // last is the latest purchase and may be null, which leaves the supplier fields null and
        // is passed on to HeadlineCost.
        var (forecast, _, last) = Forecast(row, profile, null, windowDays);
        var statistics = forecast.Statistics;
        var demand = forecast.Demand;
        var item = row.Item;

        // The constructor is positional, so argument order must match the DTO; a missing document
        // code or supplier name becomes an empty string.
        return new(item.Id, item.Name, item.Code, item.Group,
            InventoryMapping.ToDto(item.Unit), StockMath.Qty(row.OnHand), row.InTransit,
            item.MinQuantity,
            InventoryAnalytics.Status(row.OnHand, item.MinQuantity),
            profile.AsOf, last?.SupplierId, last?.SupplierName,
            statistics.LastPurchases.Select(p => new PurchaseHistoryDto(p.Purchase.Date, p.Purchase.DocumentCode ?? string.Empty,
                p.Purchase.SupplierId, p.Purchase.SupplierName ?? string.Empty, p.Purchase.EnteredQuantity, p.Purchase.UnitLabel,
                p.Purchase.StockQuantity, p.Purchase.UnitPrice, p.Purchase.UnitCost, p.Purchase.VatRate, p.PriceChangePercent)).ToList(),
            ToConsumptionWindowDto(statistics.Last15), ToConsumptionWindowDto(statistics.Last30),
            statistics.Series.Select(p => new ConsumptionPointDto(p.Date, p.Sales, p.Comp, p.Waste, p.Demand, p.Observed, p.LastYearDemand)).ToList(),
            statistics.RhythmDays, statistics.PurchaseDayCount, statistics.TypicalPurchaseQuantity,
            statistics.EstimatedDepletionDate, statistics.DaysOfCover,
            new DemandForecastDto(demand.DailyLevel, demand.DailyStdDev,
                demand.WeekdayFactors, demand.WeekdayApplied,
                demand.SeasonFactorAhead, demand.SeasonFactorRecent,
                demand.SeasonMultiplier, demand.SeasonApplied, demand.ClippedDays,
                statistics.HistoryDays),
            ToDto(forecast.Suggestion, statistics.RhythmDays, HeadlineCost(row, last)));
    }

    private async Task<long> PurchaseContextVersionAsync(CancellationToken ct)
    {
        // On any provider other than SQL Server the version is always 0.
        if (!Microsoft.EntityFrameworkCore.SqlServerDatabaseFacadeExtensions.IsSqlServer(
                this.db.Database))
            return 0;
        // MAX over an empty table returns one NULL row, hence long? and the fallback to 0 below.
        var values = await Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions
            .SqlQueryRaw<long?>(this.db.Database, """
                SELECT MAX(m.Sequence)
                FROM dbo.StockMovements m
                """)
            .ToListAsync(ct);
        return values.FirstOrDefault() ?? 0;
    }
}
