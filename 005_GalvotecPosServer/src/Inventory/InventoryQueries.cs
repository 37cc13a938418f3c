namespace Galvotec.Pos.Server.Inventory;

using System.Text.Json;

using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Inventory;

using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting;

using Microsoft.EntityFrameworkCore;

using i18n = Strings;
using mnu = Galvotec.Pos.Core.Menu;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;
using StockMovementType = Galvotec.Pos.Core.Inventory.StockMovementType;

public sealed partial class InventoryQueries(PosDbContext db, BusinessClock clock, TimeProvider time)
{
    /// <summary>Hareket sorguları en fazla bu kadar geniş aralıktadır.</summary>
    public const int MaxRangeDays = 93;

    private static bool TryParseInfo(string? value, out decimal qty, out decimal total)
    {
        qty = 0m;
        total = 0m;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        using JsonDocument doc = JsonDocument.Parse(value);
        // The Turkish key is tried before the English one, and the first one found wins. If the
        // found object has no quantity or total field, GetProperty throws, so the method does not
        // return false in that case.
        foreach (string name in new[] { i18n.JsonTurkish, i18n.JsonEnglish })
        {
            if (doc.RootElement.TryGetProperty(name, out JsonElement localized))
            {
                qty = localized.GetProperty(i18n.JsonQty).GetDecimal();
                total = localized.GetProperty(i18n.JsonTotal).GetDecimal();
                return true;
            }
        }
        return false;
    }


    public async Task<StockLevelsDto> LevelsAsync(Guid? warehouseId, string? search, string? group, bool onlyCritical, CancellationToken ct)
    {
        string? s = search is { Length: > 0 } ? search.ToTurkishUpperInvariant() : null;
        List<StockItem> items = await db.StockItems.AsNoTracking().OrderBy(i => i.Name).ToListAsync(ct);
        List<Warehouse> warehouses = await db.Warehouses.AsNoTracking().OrderBy(w => w.Name).ToListAsync(ct);

        // Per-item and per-warehouse sums are done in the database. Pairs that net to zero are
        // then dropped, so a missing entry means zero.
        Dictionary<Guid, Dictionary<Guid, decimal>> byWarehouse = (await db.StockMovements.AsNoTracking()
            .GroupBy(r => new { r.StockItemId, r.WarehouseId })
            .Select(g => new { g.Key.StockItemId, g.Key.WarehouseId, Qty = g.Sum(r => r.Quantity) })
            .ToListAsync(ct))
            .Where(b => b.Qty != 0m)
            .GroupBy(b => b.StockItemId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(x => x.WarehouseId, x => x.Qty));

        List<StockLevelDto> all = new List<StockLevelDto>();
        foreach (StockItem i in items)
        {
            if (group is { Length: > 0 } && !string.Equals(i.Group, group, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (s is not null && !i.Name.ToTurkishUpperInvariant().Contains(s, StringComparison.Ordinal))
            {
                continue;
            }
            Dictionary<Guid, decimal> whMap = byWarehouse.TryGetValue(i.Id, out Dictionary<Guid, decimal>? m) ? m : new Dictionary<Guid, decimal>();
            List<StockWarehouseLevelDto> perWarehouse = new List<StockWarehouseLevelDto>();
            foreach (Warehouse w in warehouses)
            {
                if (warehouseId is { } wid && w.Id != wid)
                {
                    continue;
                }
                decimal q = whMap.TryGetValue(w.Id, out decimal value) ? value : 0m;
                // With all warehouses selected, empty warehouses are left out. With a single
                // warehouse, that warehouse's row is always shown, even at zero.
                if (warehouseId is null && q == 0m)
                {
                    continue; // tümünde: sıfırları atla
                }
                // Every warehouse row uses the item's cost, so the total value is total quantity ×
                // cost. Example: 4 + 6 at cost 2.5 gives 25.
                perWarehouse.Add(new StockWarehouseLevelDto(w.Id, w.Name, q, i.Cost));
            }
            decimal totalQty = perWarehouse.Sum(w => w.Quantity);
            decimal totalValue = perWarehouse.Sum(w => w.Quantity * w.AverageCost);
            // An item with no MinQuantity is never critical. Being at the minimum exactly already
            // counts as critical.
            bool critical = i.MinQuantity is { } min && totalQty <= min;
            if (onlyCritical && !critical)
            {
                continue;
            }
            all.Add(new StockLevelDto(i.Id, i.Name, i.Group, i.Unit, i.Category, i.Cost, i.MinQuantity, totalQty, totalValue, perWarehouse, critical));
        }
        return new StockLevelsDto(all);
    }

    public async Task<StockAlertsDto> AlertsAsync(int days, CancellationToken ct)
    {
        // Alerts are always worked out over all warehouses together. Because of this, a shortage
        // in one warehouse can be hidden by stock in another.
        List<StockLevelDto> levels = (await LevelsAsync(null, null, null, false, ct)).Items;
        // Kritik: MinQuantity set edilmiş VE Quantity≤Min. (MinQuantity null = kontrol istenmiyor)
        List<StockLevelDto> critical = levels.Where(l => l.MinQuantity is { } min && l.Quantity <= min).OrderBy(l => l.Quantity - l.MinQuantity).ToList();
        List<StockLevelDto> negative = levels.Where(l => l.Quantity < 0).OrderBy(l => l.Quantity).ToList();

        List<ExpiringLotDto> expiring;
        // Zero or negative days turns the expiry check off completely, and the receipts query is
        // skipped.
        if (days <= 0)
        {
            expiring = [];
        }
        else
        {
            // The limit is inclusive and counts from the business date, not the UTC calendar date.
            // Lots that have already expired are also included, because only the upper bound is
            // checked.
            DateOnly limit = clock.BusinessDate(time.GetUtcNow()).AddDays(days);
            ILookup<Guid, ReceiptLot> receipts = (await db.StockMovements.AsNoTracking()
                .Where(r => r.Type == StockMovementType.PurchaseReceipt && r.DocumentId.HasValue && r.Quantity > 0)
                .Join(db.StockDocuments.AsNoTracking(), r => r.DocumentId!.Value, d => d.Id,
                    (r, d) => new { r.Id, r.StockItemId, d.Type, d.No, r.CreatedAt, r.ExpiryDate, r.LotNo, r.Quantity })
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync(ct))
                .ToLookup(r => r.StockItemId, r => new ReceiptLot(r.Id, StockDocument.Prefix(r.Type) + "-" + r.No.ToString("000000"), r.CreatedAt, r.ExpiryDate, r.LotNo, r.Quantity));

            expiring = new List<ExpiringLotDto>();
            foreach (StockLevelDto level in levels)
            {
                // Eldeki miktar en yeni girişlerden kalır (FIFO).
                decimal left = level.Quantity;
                // Lots are read newest first, so the quantity on hand is assigned to the most
                // recent receipts and older lots count as used up. Example: with 12 on hand and
                // receipts of 10 (newest) and 8, the newest lot keeps 10 and the older one keeps
                // 2.
                foreach (ReceiptLot lot in receipts[level.Id])
                {
                    if (left <= 0m)
                    {
                        break;
                    }
                    // A lot can never hold more than it received or more than is still unassigned.
                    // Once the stock on hand is zero or negative, no lot is reported.
                    decimal remaining = Math.Min(left, lot.Quantity);
                    left -= remaining;
                    // Only the part still held of a lot is reported. A lot with no expiry date is
                    // never flagged, even though it still uses up quantity on hand.
                    if (lot.ExpiryDate is { } expiry && expiry <= limit)
                    {
                        expiring.Add(new ExpiringLotDto(level.Id, level.Name, lot.Document, lot.LotNo, expiry, remaining));
                    }
                }
            }
            expiring = expiring.OrderBy(e => e.ExpiryDate).ToList();
        }

        return new StockAlertsDto(critical, negative, expiring);
    }

    public async Task<PagedResult<StockMovementDto>> MovementsAsync(Guid? itemId, Guid? warehouseId, Galvotec.Pos.Contracts.Inventory.StockMovementType? type, DateOnly? from, DateOnly? to, Guid? documentId, Guid? orderId, int? page, int? pageSize, CancellationToken ct)
    {
        // A 'to' date without a 'from' date is rejected. A 'from' date alone has no upper bound,
        // so the range limit does not apply to it.
        if (from is null && to is not null)
        {
            throw new ArgumentException(i18n.ParameterRequired("from"));
        }
        // The difference is in days, with both ends inclusive. Example: from 1 Jan to 3 Apr is 92
        // days and is allowed.
        if (from is not null && to is { } end && end.DayNumber - from.Value.DayNumber > MaxRangeDays)
        {
            throw new ArgumentException(i18n.MovementRangeTooLong(MaxRangeDays));
        }
        // A page number or page size that is missing or not positive falls back to 1 and 50.
        int p = page is > 0 ? page.Value : 1;
        int size = pageSize is > 0 ? pageSize.Value : 50;

        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking();
        if (itemId is not null)
        {
            q = q.Where(r => r.StockItemId == itemId);
        }
        if (warehouseId is not null)
        {
            q = q.Where(r => r.WarehouseId == warehouseId);
        }
        if (type is { } movementType)
        {
            StockMovementType coreType = (StockMovementType)movementType;
            q = q.Where(r => r.Type == coreType);
        }
        if (from is { } f)
        {
            q = q.Where(r => r.Business >= f);
        }
        if (to is { } t)
        {
            q = q.Where(r => r.Business <= t);
        }
        if (documentId is not null)
        {
            q = q.Where(r => r.DocumentId == documentId);
        }
        if (orderId is not null)
        {
            q = q.Where(r => r.OrderId == orderId);
        }
        int total = await q.CountAsync(ct);
        // Sequence descending gives the newest rows first and a stable page order. The count is
        // taken before paging, so the total covers every row that matches.
        List<StockMovement> rows = await q.OrderByDescending(r => r.Sequence).Skip((p - 1) * size).Take(size).ToListAsync(ct);
        List<Guid> itemIds = rows.Select(r => r.StockItemId).Distinct().ToList();
        Dictionary<Guid, StockItem> items = (await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToListAsync(ct)).ToDictionary(x => x.Id);
        // All warehouses are loaded because the list is small. Item names and document numbers are
        // loaded only for the current page.
        Dictionary<Guid, string> whNames = (await db.Warehouses.AsNoTracking().ToListAsync(ct)).ToDictionary(x => x.Id, x => x.Name);
        List<Guid> docIds = rows.Where(r => r.DocumentId.HasValue).Select(r => r.DocumentId!.Value).Distinct().ToList();
        Dictionary<Guid, string> docNos = (await db.StockDocuments.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Type, d.No }).ToListAsync(ct))
            .ToDictionary(x => x.Id, x => StockDocument.Prefix(x.Type) + "-" + x.No.ToString("000000"));
        return new PagedResult<StockMovementDto>(
            rows.Select(r =>
            {
                bool hasInfo = TryParseInfo(r.Info, out decimal infoQty, out decimal infoTotal);
                return new StockMovementDto(r.Sequence, r.StockItemId, items.GetValueOrDefault(r.StockItemId)?.Name, r.WarehouseId, whNames.GetValueOrDefault(r.WarehouseId), (Galvotec.Pos.Contracts.Inventory.StockMovementType)r.Type, r.Quantity, r.Value, r.CreatedAt, r.OrderId, r.DocumentId, r.DocumentId is { } docId ? docNos.GetValueOrDefault(docId) : null, r.LotNo, r.ExpiryDate, hasInfo ? infoQty : (decimal?)null, hasInfo ? infoTotal : (decimal?)null);
            }).ToList(),
            p, size, total);
    }

    public async Task<StockItemCardDto> ItemCardAsync(StockItemDto item, CancellationToken ct)
    {
        Guid id = item.Id;
        IQueryable<StockMovement> mq = db.StockMovements.AsNoTracking().Where(r => r.StockItemId == id);
        // Average cost comes only from purchase receipts. Example: 10 units for 250 gives 25. With
        // no receipts it is 0.
        decimal receiptQty = (await mq.Where(r => r.Type == StockMovementType.PurchaseReceipt).Select(r => (decimal?)r.Quantity).SumAsync(ct)) ?? decimal.Zero;
        decimal receiptVal = (await mq.Where(r => r.Type == StockMovementType.PurchaseReceipt).Select(r => (decimal?)r.Value).SumAsync(ct)) ?? decimal.Zero;
        decimal averageCost = receiptQty > decimal.Zero ? receiptVal / receiptQty : decimal.Zero;

        Dictionary<Guid, string> whNames = (await db.Warehouses.AsNoTracking().ToListAsync(ct)).ToDictionary(w => w.Id, w => w.Name);
        // Here each warehouse uses the receipt average, not the item's stored cost, so its values
        // can differ from the levels list.
        List<StockWarehouseLevelDto> warehouses = (await mq.GroupBy(r => r.WarehouseId)
            .Select(g => new { g.Key, Qty = g.Sum(r => r.Quantity) })
            .ToListAsync(ct))
            .Where(b => b.Qty != 0m)
            .Select(b => new StockWarehouseLevelDto(b.Key, whNames.GetValueOrDefault(b.Key) ?? string.Empty, b.Qty, averageCost))
            .OrderBy(w => w.WarehouseName)
            .ToList();
        decimal total = warehouses.Sum(x => x.Quantity);

        return new(item, warehouses, total);
    }

    public async Task<StockChainVerifyDto> VerifyChainAsync(CancellationToken ct)
    {
        // The first row must link to the genesis value, and the sequence must start at 1.
        string previous = StockChain.Genesis;
        long expected = 1;
        long count = 0;
        while (true)
        {
            // Index-serili Sequence üzerinden (keyset) topla; RAM tüm ledger'a şişmez.
            List<StockMovement> batch = await db.StockMovements
                .FromSqlInterpolated(i18n.HashVerifyMovementsSql(5000, expected))
                .AsNoTracking()
                .ToListAsync(ct);
            if (batch.Count == 0)
            {
                return new StockChainVerifyDto(true, count, null);
            }
            foreach (StockMovement row in batch)
            {
                // Three checks run in order: the sequence has no gap, each row links to the
                // previous row's hash, and the stored hash matches the recomputed one. The first
                // failure stops the check and reports that sequence, with the count of rows that
                // passed.
                if (row.Sequence != expected || row.PreviousHash != previous || StockChain.ComputeHash(row) != row.Hash)
                {
                    return new StockChainVerifyDto(false, count, row.Sequence);
                }
                previous = row.Hash;
                expected++;
                count++;
            }
        }
    }

    public async Task<VarianceReportDto> VarianceAsync(DateOnly? from, DateOnly? to, Guid? warehouseId, CancellationToken ct)
    {
        (DateOnly start, DateOnly end) = await RangeAsync(from, to, ct);
        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking().Where(r => r.Business >= start && r.Business <= end);
        if (warehouseId is { } wid)
        {
            q = q.Where(r => r.WarehouseId == wid);
        }
        List<MovementTotal> totals = (await q.GroupBy(r => new { r.StockItemId, r.Type })
            .Select(g => new { g.Key.StockItemId, g.Key.Type, Qty = g.Sum(r => r.Quantity), Value = g.Sum(r => r.Value) })
            .ToListAsync(ct))
            .Select(x => new MovementTotal(x.StockItemId, x.Type, x.Qty, x.Value))
            .ToList();
        // A line is kept only if it has at least one nonzero quantity. Lines that have value but
        // no quantity are dropped.
        List<VarianceLine> lines = VarianceMath.Lines(totals)
            .Where(l => l.TheoreticalQuantity != 0m || l.CountAdjustmentQuantity != 0m || l.WasteQuantity != 0m || l.VoidWasteQuantity != 0m)
            .ToList();
        List<Guid> ids = lines.Select(l => l.StockItemId).ToList();
        Dictionary<Guid, StockItem> items = (await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToListAsync(ct)).ToDictionary(i => i.Id);
        List<VarianceLineDto> withNames = lines.Select(l => new VarianceLineDto(l.StockItemId, items.GetValueOrDefault(l.StockItemId)?.Name ?? string.Empty, l.TheoreticalQuantity, l.TheoreticalValue, l.CountAdjustmentQuantity, l.CountAdjustmentValue, l.WasteQuantity, l.WasteValue, l.VoidWasteQuantity, l.VoidWasteValue))
            .OrderBy(l => l.CountAdjustmentValue).ThenBy(l => l.Name).ToList();
        return new VarianceReportDto(start, end, withNames, withNames.Sum(l => l.TheoreticalValue), withNames.Sum(l => l.WasteValue), withNames.Sum(l => l.CountAdjustmentValue));
    }

    public async Task<RecipeCostReportDto> RecipeCostsAsync(CancellationToken ct)
    {
        Dictionary<Guid, string> categories = (await db.Categories.AsNoTracking().ToListAsync(ct)).ToDictionary(c => c.Id, c => c.Name);
        Dictionary<Guid, decimal> taxRates = (await db.TaxRates.AsNoTracking().ToListAsync(ct)).ToDictionary(x => x.Id, x => x.RatePercent);
        List<Recipe> recipes = await db.Recipes.AsNoTracking().ToListAsync(ct);
        List<Guid> stockIds = recipes.SelectMany(r => r.Lines.Select(l => l.StockItemId)).Distinct().ToList();
        Dictionary<Guid, StockItem> stockItems = (await db.StockItems.AsNoTracking().Where(i => stockIds.Contains(i.Id)).ToListAsync(ct)).ToDictionary(i => i.Id);
        List<Guid> productIds = recipes.Select(r => r.ProductId).ToList();
        List<mnu.ProductPortion> portions = await db.ProductPortions.AsNoTracking().Where(p => productIds.Contains(p.ProductId)).ToListAsync(ct);
        Dictionary<Guid, List<(Guid? Id, string Name, decimal Price)>> prices = new Dictionary<Guid, List<(Guid? Id, string Name, decimal Price)>>();
        foreach (Guid productId in productIds)
        {
            prices[productId] = portions.Where(p => p.ProductId == productId).OrderBy(p => p.SortOrder).Select(p => ((Guid?)p.Id, p.Name, p.Price)).ToList();
        }
        List<mnu.Product> products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToListAsync(ct);
        return new(RecipeMath.Costs(recipes, products, stockItems, categories, taxRates, prices));
    }

    public async Task<ProfitabilityReportDto> ProfitabilityAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        (DateOnly start, DateOnly end) = await RangeAsync(from, to, ct);
        List<SaleCostRow> costs = await ReportData.SaleCostsAsync(db, start, end, ct);
        // Cost of goods sold is stored as negative movement value, so it is negated here to give a
        // positive cost. Rows with no product are counted only in the overall total.
        ILookup<Guid, decimal> cogs = costs
            .Where(c => c.Type == StockMovementType.SaleCogs && c.ProductId.HasValue)
            .ToLookup(c => c.ProductId!.Value, c => -c.Value);

        Dictionary<Guid, (string Name, decimal Quantity, decimal Net)> sales = new Dictionary<Guid, (string Name, decimal Quantity, decimal Net)>();
        foreach (OrderLine l in (await ReportData.OrderLinesAsync(db, start, end, ct)).Where(l => !l.IsVoided))
        {
            (string Name, decimal Quantity, decimal Net) current = sales.TryGetValue(l.ProductId, out (string Name, decimal Quantity, decimal Net) existing) ? existing : (l.NameSnapshot, 0m, 0m);
            // The first line seen for a product supplies its name snapshot. Voided lines are
            // excluded before any summing.
            sales[l.ProductId] = (current.Name, current.Quantity + l.Quantity, current.Net + l.NetTotal);
        }
        List<ProductProfitDto> products = sales
            .Select(kv =>
            {
                decimal cost = cogs[kv.Key].Sum();
                decimal profit = kv.Value.Net - cost;
                // The margin is a percentage of net revenue. Example: net 200 and cost 150 give
                // 25. It is null when net revenue is zero.
                return new ProductProfitDto(kv.Key, kv.Value.Name, kv.Value.Quantity, kv.Value.Net, cost, profit, kv.Value.Net == 0m ? (decimal?)null : profit / kv.Value.Net * 100m);
            })
            .OrderByDescending(x => x.GrossProfit)
            .ToList();
        // Net ciro siparişteki gerçek vergi oranlarıyla. Yeniden hesaplanmaz.
        decimal rev = products.Sum(x => x.RevenueNet);
        decimal cogsTotal = -costs.Where(c => c.Type == StockMovementType.SaleCogs).Sum(c => c.Value);
        decimal retCost = costs.Where(c => c.Type == StockMovementType.SaleReturn).Sum(c => c.Value);
        return new ProfitabilityReportDto(start, end, rev, cogsTotal, retCost, products);
    }

    public async Task<SupplierPurchaseReportDto> PurchasesAsync(DateOnly? from, DateOnly? to, Guid? supplierId, CancellationToken ct)
    {
        (DateOnly start, DateOnly end) = await RangeAsync(from, to, ct);
        List<StockDocument> docs = await db.StockDocuments.AsNoTracking()
            .Where(d => start <= d.BusinessDate && d.BusinessDate <= end
                && (d.Type == StockDocumentType.Purchase || d.Type == StockDocumentType.PurchaseReturn)
                && (supplierId == null || d.SupplierId == supplierId))
            .ToListAsync(ct);
        List<SupplierPurchaseDto> rows = docs
            .GroupBy(d => (d.SupplierId, Name: d.SupplierName ?? i18n.UnknownSupplier))
            .Select(g => new SupplierPurchaseDto(g.Key.SupplierId, g.Key.Name,
                g.Count(d => d.Type == StockDocumentType.Purchase),
                g.Where(d => d.Type == StockDocumentType.Purchase).Sum(d => d.Total),
                g.Where(d => d.Type == StockDocumentType.PurchaseReturn).Sum(d => d.Total),
                g.Sum(d => d.Type == StockDocumentType.PurchaseReturn ? -d.Total : d.Total)))
            .OrderByDescending(x => x.Net)
            .ToList();
        return new(start, end, rows, rows.Sum(x => x.Purchases), rows.Sum(x => x.Returns), rows.Sum(x => x.Net));
    }

    private async Task<(DateOnly From, DateOnly To)> RangeAsync(DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        DateOnly end = to ?? clock.BusinessDate(time.GetUtcNow());
        // With no 'from' date, the range starts at the earliest movement date. With an empty
        // ledger it falls back to the end date, which gives a one-day range.
        DateOnly from0 = from ?? await db.StockMovements.AsNoTracking().MinAsync(r => (DateOnly?)r.Business, ct) ?? end;
        if (from0 > end)
        {
            throw new InvalidOperationException($"'from' ({from0:yyyy-MM-dd}) > 'to' ({end:yyyy-MM-dd})");
        }
        return (from0, end);
    }
}
