/*
 * Turns per-item stock snapshots into supplier-grouped purchase suggestions. Each item's last
 * purchase picks its pack size and supplier lead time, the forecaster computes the quantities, and
 * the lines are grouped by supplier with net and gross totals. SuggestionsAsync first refreshes
 * the consumption summary. It then builds a cache key from the business date, the summary
 * sequence, a purchase-context version, a cache version and the filters, so a cached list is
 * reused only while all of these stay unchanged. SummaryAsync reuses the unfiltered list of
 * nonzero suggestions and keeps only the most urgent lines.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Data.Purchasing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Inventory;
using Galvotec.Pos.Server.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Pos.Server.Purchasing;

// Purchase assistant service: supplier-grouped purchase suggestions from the forecaster.
//
// Freshness: stock/sales/purchase history changes outside the server process (sales,
// counts, imports), so the suggestion list refreshes the consumption summary before
// reading it.
public sealed partial class PurchasingService
{
    private readonly PosDbContext db;
    private readonly OpContextFactory contexts;
    private readonly BusinessClock clock;
    private readonly InventoryService inventory;
    private readonly IMemoryCache cache;
    /// <summary>
    /// Its value is part of the suggestion cache key, so changing it makes earlier cached lists
    /// unreachable.
    /// </summary>
    private readonly PurchasingCacheVersion cacheVersion;

    // Look-back window, in days, for forecast history and "last purchase" facts.
    public const int PurchaseLookbackDays = 400;

    public PurchasingService(
        PosDbContext db,
        OpContextFactory contexts,
        BusinessClock clock,
        InventoryService inventory,
        IMemoryCache cache,
        PurchasingCacheVersion version)
    {
        this.db = db;
        this.contexts = contexts;
        this.clock = clock;
        this.inventory = inventory;
        this.cache = cache;
        this.cacheVersion = version;
    }

    // The last purchase's package only counts if it still resolves on the item.
    private static PackSize? ResolvePack(GoodsSnapshot c)
    {
        // With no purchases, or a last purchase without a conversion id, the item is forecast in
        // single units.
        if (LastPurchase(c)?.ConversionId is not { } conversionId)
        {
            return null;
        }
        var conversion = c.Item.Conversions.FirstOrDefault(x => x.Id == conversionId);
        // A conversion that is no longer on the item, or whose factor is 1 or less, is ignored.
        // For example, a factor of 12 gives 12-unit packs, while a removed conversion falls back
        // to units.
        return conversion is { Factor: > 1m }
            ? new PackSize(conversion.Factor, conversion.Name, conversion.Id)
            : null;
    }

    /// <summary>
    /// Returns null when the item has no purchase records.
    /// </summary>
    private static PurchaseRecord? LastPurchase(GoodsSnapshot c)
        => c.Purchases
            .OrderByDescending(p => p.Date)
            // Same-day purchases: the higher document code wins.
            .ThenByDescending(p => p.DocumentCode)
            .FirstOrDefault();

    /// <summary>
    /// Lead time comes from the settings for the last purchase's supplier, which is null when there
    /// is no purchase. The pack and the last purchase are returned as well, so callers need not
    /// resolve them again.
    /// </summary>
    private static (ItemForecast Forecast, PackSize? Pack, PurchaseRecord? LastPurchase) Forecast(
        GoodsSnapshot c, GoodsSnapshotSet snapshots, int? reviewDaysOverride, int seriesDays)
    {
        var pack = ResolvePack(c);
        var last = LastPurchase(c);
        var forecast = PurchaseForecaster.Forecast(new ForecastInput
        {
            AsOf = snapshots.AsOf,
            HistoryStart = c.HistoryStart,
            Daily = c.Daily,
            YearDemandTotal = c.YearDemand,
            Purchases = c.Purchases,
            OnHand = c.OnHand,
            InTransit = c.InTransit,
            MinQuantity = c.Item.MinQuantity,
            Pack = pack,
            Unit = c.Item.Unit,
            LeadTimeDays = snapshots.Settings.LeadTimeFor(last?.SupplierId),
            ReviewDaysOverride = reviewDaysOverride,
            SeriesDays = seriesDays,
            Settings = snapshots.Settings.ToForecastSettings()
        });

        return (forecast, pack, last);
    }

    // Best-guess net unit cost for a line: the last purchase, else the item's last or
    // average recorded cost.
    private static decimal? HeadlineCost(GoodsSnapshot c, PurchaseRecord? last)
        => last?.UnitCost is { } unitCost && unitCost > 0m
            ? last.UnitCost
            : c.Item.LastPurchaseCost > 0m
                ? c.Item.LastPurchaseCost
                : c.Item.AverageCost > 0m
                    ? c.Item.AverageCost
                    : null;

    /// <summary>
    /// The line cost is the suggested quantity times the unit cost, rounded: 24 units at 1.25 gives
    /// 30.00. Without a unit cost both cost fields are null.
    /// </summary>
    private static PurchaseSuggestionDto ToDto(PurchaseSuggestion s, decimal? rhythmDays, decimal? unitCost)
        => new(s.CoverageDays, s.LeadTimeDays, s.ReviewDays, rhythmDays,
            s.Need, s.SafetyStock, s.RawQuantity, s.SuggestedQuantity, s.SuggestedPacks,
            s.Pack?.ConversionId, s.Pack?.Label, s.Pack?.Factor, s.Confidence,
            s.Notes,
            s.Reason,
            unitCost,
            unitCost.HasValue
                ? MoneyMath.Round(s.SuggestedQuantity * unitCost.Value)
                : null);

    public async Task<PurchaseSuggestionListDto> SuggestionsAsync(
        Guid? supplierId, Guid? warehouseId, int? horizonDays, bool includeAll, CancellationToken ct)
    {
        // A null horizon passes this check. Any other value must be between 1 and 90.
        if (horizonDays is < 1 or > 90)
        {
            throw new DomainException("validation.out_of_range");
        }

        // Refresh-if-stale, then key the suggestion cache by the sequence: the key
        // changes whenever the summary does, so a hit is guaranteed current.
        long sequence = await ConsumptionSummary.RefreshAsync(db, ct);
        // The business date is part of the key, so a cached list is not served after the day
        // changes.
        var asOf = await clock.GetBusinessDateAsync(db, ct);
        var contextVersion = await PurchaseContextVersionAsync(ct);
        // Every filter argument is in the key, so each filter combination is cached separately.
        // Null values render as empty text.
        var cacheKey = $"purchase-suggestions:{asOf.DayNumber}:{sequence}:{contextVersion}:{cacheVersion.Value}:{supplierId}:{warehouseId}:{horizonDays}:{includeAll}";

        if (cache.TryGetValue<PurchaseSuggestionListDto>(cacheKey, out var cached)
            && cached is not null)
        {
            return cached;
        }

        // Lines are built for all items and then filtered in memory. The warehouse filter matches
        // either the item's default warehouse or its last-purchase warehouse, and includeAll keeps
        // lines with a zero suggested quantity.
        var all = await BuildSuggestionLinesAsync(horizonDays, ct);
        var supplierGroups = all.Lines
            .Where(l => !supplierId.HasValue || l.Line.SupplierId == supplierId)
            .Where(l => !warehouseId.HasValue
                || l.DefaultWarehouseId == warehouseId
                || l.LastWarehouseId == warehouseId)
            .Where(l => includeAll || l.Line.Suggestion.SuggestedQuantity > 0m)
            .GroupBy(l => (l.Line.SupplierId, Name: l.Line.SupplierName ?? string.Empty))
            .Select(g =>
            {
                // Lines without a depletion date sort after all dated ones because they are
                // treated as MaxValue.
                var lines = g.OrderBy(l => l.Line.EstimatedDepletionDate ?? DateOnly.MaxValue)
                    .ThenBy(l => l.Line.Name, StringComparer.CurrentCulture)
                    .Select(l => l.Line)
                    .ToList();
                // A missing net estimate counts as zero. The gross total multiplies each line's
                // net by 1 + VAT/100, for example net 100 at VAT 20 gives 120, with a missing VAT
                // rate counted as 0 percent. Rounding is applied to the sum, not to each line.
                var total = MoneyMath.Round(lines.Sum(l => l.Suggestion.EstimatedNetTotal ?? 0m));
                var totalGross = MoneyMath.Round(lines.Sum(l =>
                    (l.Suggestion.EstimatedNetTotal ?? 0m)
                    * (1m + (l.LastVatRate ?? 0m) / 100m)));
                // A null and an empty supplier name fall into the same group because the key uses
                // an empty string; such groups are shown as Strings.UnknownSupplier.
                return new PurchaseSupplierGroupDto(
                    g.Key.SupplierId,
                    string.IsNullOrEmpty(g.Key.Name) ? Strings.UnknownSupplier : g.Key.Name,
                    all.Settings.LeadTimeFor(g.Key.SupplierId), lines.Count, total, totalGross, lines);
            })
            .OrderBy(g => g.SupplierId is null) // suppliers first, unassigned last
            .ThenBy(g => g.SupplierName, StringComparer.CurrentCulture)
            .ToList();

        // The list totals are rounded again after the group totals are summed.
        var result = new PurchaseSuggestionListDto(
            clock.Now,
            all.AsOf,
            warehouseId,
            horizonDays,
            supplierGroups.Sum(g => g.ItemCount),
            MoneyMath.Round(supplierGroups.Sum(g => g.EstimatedNetTotal)),
            MoneyMath.Round(supplierGroups.Sum(g => g.EstimatedGrossTotal)),
            supplierGroups);
        // Entries stop being hit once any part of the key changes, and otherwise expire after
        // SuggestionCacheTtl.
        cache.Set(cacheKey, result, SuggestionCacheTtl);
        return result;
    }

    public async Task<PurchaseSuggestionSummaryDto> SummaryAsync(
        int top, CancellationToken ct)
    {
        // No filters and no zero-quantity lines, so this shares the cache entry of the plain
        // unfiltered list.
        var s = await SuggestionsAsync(null, null, null, false, ct);
        var flat = s.Suppliers.SelectMany(g => g.Lines).ToList();
        // Most urgent first: earliest depletion, then the larger net cost. top is clamped to
        // 1..50, so 0 becomes 1 and 200 becomes 50.
        var lines = flat.OrderBy(l => l.EstimatedDepletionDate ?? DateOnly.MaxValue)
            .ThenByDescending(l => l.Suggestion.EstimatedNetTotal ?? 0m)
            .Take(Math.Clamp(top, 1, 50))
            .Select(l => new PurchaseSuggestionSummaryLineDto(
                l.StockItemId,
                l.Name,
                l.Suggestion.SuggestedQuantity,
                StockMath.Symbol(InventoryMapping.ToCore(l.Unit)),
                l.Suggestion.SuggestedPacks,
                l.Suggestion.PackLabel,
                l.SupplierName,
                l.Suggestion.EstimatedNetTotal,
                l.EstimatedDepletionDate,
                l.Suggestion.Confidence))
            .ToList();
        // The count and net total cover all suggested lines, not only the top ones. The next value
        // counts lines whose stock status is not Ok.
        return new PurchaseSuggestionSummaryDto(
            s.AsOf,
            flat.Count,
            s.EstimatedNetTotal,
            flat.Count(l => l.Status != Galvotec.Pos.Contracts.Inventory.StockLevelStatus.Ok),
            lines);
    }
}
