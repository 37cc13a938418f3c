/*
 * Turns forecasts into re-order suggestion lines, and turns submitted order lines into saved draft
 * purchases. The suggestion builder loads every purchase row once and forecasts each one. It
 * prices the line either per pack or per base stock unit, then wraps it with its warehouse hints.
 * Draft creation checks the caller and the warehouse first. It then groups lines by supplier,
 * numbers and saves all drafts in one save, bumps the cache version, and maps the saved drafts to
 * DTOs.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    // -------------------------------------------------------------------------------
    // Suggest
    // -------------------------------------------------------------------------------

    /// <summary>Builds the re-order suggestion lines from the forecast of every purchase row.</summary>
    private async Task<(DateOnly AsOf, PurchaseAssistantSettings Settings, List<SuggestionCandidate> Lines)>
        BuildSuggestionLinesAsync(int? horizonDays, CancellationToken ct)
    {
        // The loaded rows also carry the as-of date and settings, which are returned unchanged
        // with the lines.
        var rows = await LoadAsync(null, 1, ct);
        var suggestions = new List<SuggestionCandidate>(rows.Items.Count);
        foreach (var row in rows.Items)
        {
            var (forecast, pack, record) = Forecast(row, rows, horizonDays, 1);
            var suggestion = forecast.Suggestion;
            var unitCost = HeadlineCost(row, record);
            decimal quantity;
            StockUnit? unit;
            Guid? conversionId;
            string unitCode;
            decimal? estimatedUnitCost;
            // Pack ordering is used only when the forecast picked a pack and also produced a pack
            // count; otherwise the line falls back to the item's base unit.
            if (pack is not null && suggestion.SuggestedPacks is { } packs)
            {
                // An order quantity on a conversion (pack) honors the pack's own price; the
                // SKU-level cost times the pack factor is only the fallback.
                quantity = packs;
                unit = null;
                conversionId = pack.ConversionId;
                unitCode = pack.Label;
                // Example: with a pack factor of 12 and a SKU cost of 1.5, the estimate is
                // 18.0000, unless the record's conversion matches this pack and has its own unit
                // price.
                estimatedUnitCost = record?.ConversionId == pack.ConversionId && record?.UnitPrice is { } packPrice
                    ? packPrice
                    : unitCost is null ? null : Math.Round(unitCost.Value * pack.Factor, 4);
            }
            else
            {
                // The unit stays null in the pack branch, so a line carries either a conversion or
                // a stock unit, never both.
                quantity = suggestion.SuggestedQuantity;
                unit = row.Item.Unit;
                conversionId = null;
                unitCode = StockMath.Symbol(row.Item.Unit);
                estimatedUnitCost = unitCost is null ? null : Math.Round(unitCost.Value, 4);
            }

            var line = new PurchaseSuggestionLineDto(
                row.Item.Id,
                row.Item.Name,
                row.Item.Code,
                row.Item.Group,
                InventoryMapping.ToDto(row.Item.Unit),
                StockMath.Qty(row.OnHand),
                row.InTransit,
                row.Item.MinQuantity,
                InventoryAnalytics.Status(row.OnHand, row.Item.MinQuantity),
                forecast.Demand.DailyLevel,
                forecast.Statistics.EstimatedDepletionDate,
                record?.SupplierId,
                record?.SupplierName,
                ToDto(suggestion, forecast.Statistics.RhythmDays, unitCost),
                quantity,
                InventoryMapping.ToDto(unit),
                conversionId,
                unitCode,
                estimatedUnitCost,
                record?.VatRate);
            // Both the item's default warehouse and the record's warehouse are kept, so the choice
            // between them is left to the caller.
            suggestions.Add(new SuggestionCandidate(line, row.Item.DefaultWarehouseId, record?.WarehouseId));
        }
        return (rows.AsOf, rows.Settings, suggestions);
    }

    // -------------------------------------------------------------------------------
    // Orders → purchase drafts
    // -------------------------------------------------------------------------------

    /// <summary>
    /// Places an order: groups its lines by supplier, writes one <b>draft</b> purchase per group
    /// and returns them for the purchases page to show.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseDraftDto>> CreateDraftsAsync(
        CreatePurchaseDraftsRequest r, CancellationToken ct)
    {
        var op = await contexts.CreateAsync(nameof(CreateDraftsAsync), false, ct);
        // The permission check runs before any warehouse lookup or data loading.
        op.Require(Permission.StockManage);
        // An explicit warehouse wins; otherwise the first default warehouse is used, and a
        // DomainException is thrown when none exists.
        var warehouseId = r.WarehouseId
            ?? await db.Warehouses.Where(static w => w.IsDefault).Select(static w => (Guid?)w.Id)
                .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("Nema podrazumevanog skladišta — poruka nije sačlanjena.");
        await RequireWarehouse(warehouseId, ct);

        var itemIds = r.Lines.Select(static l => l.StockItemId).ToArray();
        var items = await LoadStockItemsAsync(itemIds, ct);
        var supplierIds = r.Lines.Select(static l => l.SupplierId).ToArray();
        var suppliers = await LoadSupplierNamesAsync(supplierIds, ct);
        var settings = await LoadSettingsAsync(ct);
        var asOf = await clock.GetBusinessDateAsync(db, ct);
        var drafts = new List<PurchaseDraft>();
        // The next number is read once and then incremented locally, so drafts from one request
        // get consecutive numbers.
        var number = await NextNoAsync(ct);

        // Lines with a supplier id group by id alone, whatever name they carry. Lines without one
        // group by trimmed free-text name, and a missing name becomes empty.
        foreach (var group in r.Lines.GroupBy(static l => (l.SupplierId,
                      Name: l.SupplierId is null ? l.SupplierName?.Trim() ?? string.Empty : string.Empty)))
        {
            var draft = new PurchaseDraft(number++, asOf, warehouseId, op);
            // An unknown supplier id throws before anything is saved, so a bad line rejects the
            // whole request.
            var namedSupplier = group.Key.SupplierId is { } gsid
                ? suppliers.GetValueOrDefault(gsid)
                    ?? throw new NotFoundException("Dobavljač", gsid)
                : string.IsNullOrEmpty(group.Key.Name) ? null : group.Key.Name;
            // The expected date is the business date plus the lead time configured for this
            // supplier.
            draft.SetHeader(warehouseId, group.Key.SupplierId, namedSupplier, r.Note,
                asOf.AddDays(settings.LeadTimeFor(group.Key.SupplierId)));
            foreach (var line in group)
                AddLine(draft, items, line);

            drafts.Add(draft);
        }

        // All drafts are added and saved together, and the cache version is bumped only after the
        // save succeeds.
        db.AddRange(drafts);
        await db.SaveChangesAsync(ct);
        cacheVersion.Bump();

        // Warehouse names are loaded after saving for the returned drafts.
        var names = await LoadWarehouseNamesAsync(ct);
        var showCost = op.Has(Permission.StockManage);
        var dtos = new List<PurchaseDraftDto>();
        // Drafts are converted one at a time, in the same order they were created.
        foreach (var draft in drafts)
            dtos.Add(await ToDraftDtoAsync(draft, items, names, showCost, ct));
        return dtos;
    }
}
