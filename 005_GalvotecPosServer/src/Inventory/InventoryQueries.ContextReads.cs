/*
 * Read-only inventory reports run against a caller-supplied POSDbContext, with every query marked
 * AsNoTracking. Most methods follow the same pattern: filter rows in the database, load them into
 * memory, then batch-load item, warehouse or document names into dictionaries keyed by Id and join
 * them in memory. Rows that point to virtual warehouses (identified through VirtualKinds) are left
 * out of valuation and movement history. GetAlertsAsync and GetDashboardAsync are built from the
 * other queries of InventoryQueries rather than their own SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Catalog;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Contracts;
using Microsoft.EntityFrameworkCore;
using StockDocumentStatus = Galvotec.Pos.Core.Inventory.StockDocumentStatus;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;
using StockMovementType = Galvotec.Pos.Core.Inventory.StockMovementType;
using StockUnit = Galvotec.Pos.Core.Inventory.StockUnit;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>Interogări de citire pentru inventar: niveluri, mișcări, documente, alerte, rapoarte.</summary>
public sealed partial class InventoryQueries
{
    /// <summary>
    /// Achiziții pe furnizor, agregate din recepții și ieșiri.
    /// </summary>
    public async Task<IReadOnlyList<SupplierPurchaseDto>> GetSupplierPurchasesAsync(
        POSDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        // Only receipts and write-offs whose business date lies in the inclusive range [from, to]
        // are loaded; everything after this is grouped in memory.
        var docs = await InventoryQueries.Base(db)
            .Where(d => (d.Type == StockDocumentType.Receipt || d.Type == StockDocumentType.Writeoff)
                              && d.BusinessDate >= from && d.BusinessDate <= to)
            .ToListAsync(ct);
        // Groups on the (SupplierId, SupplierName) pair, so one supplier id recorded under two
        // names yields two result rows.
        return docs.GroupBy(d => (d.SupplierId, d.SupplierName))
            .Select(g =>
            {
                // Receipts and write-offs in the same group are split so that purchases and
                // write-off value are reported side by side.
                var rec = g.Where(d => d.Type == StockDocumentType.Receipt).ToList();
                var wo = g.Where(d => d.Type == StockDocumentType.Writeoff).ToList();
                // The document count includes only confirmed receipts that are not reversals, but
                // the net, VAT and gross sums cover every receipt in the group, and the last value
                // is the net total of write-offs; rows are ordered by gross total, highest first.
                return new SupplierPurchaseDto(g.Key.SupplierId, g.Key.SupplierName,
                    rec.Count(d => d.ReversalOfId is null && d.Status == StockDocumentStatus.Confirmed), rec.Sum(d => d.NetTotal),
                    rec.Sum(d => d.VatTotal), rec.Sum(d => d.GrossTotal), wo.Sum(d => d.NetTotal));
            })
            .OrderByDescending(s => s.GrossTotal).ToList();
    }

    /// <summary>
    /// Raport de variație pe articol: consumul teoretic din mișcări comparat cu ajustările din inventariere.
    /// </summary>
    public async Task<IReadOnlyList<VarianceLineDto>> GetVarianceAsync(
        POSDbContext db, DateOnly from, DateOnly to, Guid? warehouseId, CancellationToken ct)
    {
        // The bounds are copied into locals that the query expressions capture.
        var f = from; var t = to;
        var q = db.StockMovements.AsNoTracking()
            .Where(m => m.BusinessDate >= f && m.BusinessDate <= t);
        // With no warehouse given, movements from every warehouse, virtual ones included, feed the
        // aggregation.
        if (warehouseId.HasValue) q = q.Where(m => m.WarehouseId == warehouseId.Value);
        // Only the four columns that VarianceMath.Aggregate consumes are projected, so whole
        // movement entities are not materialised.
        var rows = await q
            .Select(m => new { m.StockItemId, m.Type, m.Quantity, m.TotalCost })
            .ToListAsync(ct);
        var ids = rows.Select(r => r.StockItemId).Distinct().ToList();
        // Items are fetched in one batch for the distinct ids seen in the movements.
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        // When an item row is missing, the line keeps a null name and falls back to
        // StockUnit.Piece for the unit.
        return VarianceMath.Aggregate(rows.Select(r => (r.StockItemId, r.Type, r.Quantity, r.TotalCost)))
            .Select(l => new VarianceLineDto(l.StockItemId, items.GetValueOrDefault(l.StockItemId)?.Name ?? (string)null!,
                InventoryMapping.ToDto(items.GetValueOrDefault(l.StockItemId)?.Unit ?? StockUnit.Piece), l.TheoreticalQuantity,
                l.TheoreticalValue, l.CompQuantity, l.VoidWasteQuantity, l.WasteQuantity, l.WasteValue,
                l.CountAdjustmentQuantity, l.CountAdjustmentValue, l.VariancePercent))
            .ToList();
    }

    /// <summary>
    /// Profit per produs: venitul din liniile de vânzare, costul mărfii vândute din mișcările SALE.
    /// Profit = net − cost; procentul = cost raportat la venitul net.
    /// </summary>
    public async Task<IReadOnlyList<ProductProfitDto>> GetProductProfitAsync(POSDbContext db, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var f = from; var t = to;
        // Revenue lines are kept only when not voided and when the BusinessDate of the Sale with
        // the same PosOrderId lies within [f, t]; a line with no matching sale compares null
        // against the bounds, which is false, so it is dropped.
        var rev = await db.SaleLines.AsNoTracking()
            .Where(l => !l.VoidedFlag && db.Sales.Where(s => s.PosOrderId == l.OrderId)
                .Select(s => (DateOnly?)s.BusinessDate).FirstOrDefault() >= f
                && db.Sales.Where(s => s.PosOrderId == l.OrderId).Select(s => (DateOnly?)s.BusinessDate).FirstOrDefault() <= t)
            .GroupBy(l => new { l.ProductId, l.ProductNameSnapshot })
            .Select(g => new { g.Key.ProductId, g.Key.ProductNameSnapshot, Net = g.Sum(l => l.NetAmount), Gross = g.Sum(l => l.GrossAmount), Qty = g.Sum(l => l.Quantity) })
            .ToListAsync(ct);
        // Cost of goods sold sums the absolute TotalCost of Sale movements per ProductId, so cost
        // counts positively whichever sign the movement was stored with.
        var cost = await db.StockMovements.AsNoTracking()
            .Where(m => m.Type == StockMovementType.Sale && m.BusinessDate >= f && m.BusinessDate <= t)
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, Cost = g.Sum(m => m.TotalCost < 0 ? -m.TotalCost : m.TotalCost) })
            .ToListAsync(ct);

        // Products with sale movements but no revenue line in range get no row, because results
        // are built only from revenue keys.
        var saleCost = cost.ToDictionary(c => c.ProductId, c => c.Cost);
        // The database grouping also keys on the name snapshot, so this second grouping merges
        // rows of one product under its first snapshot name.
        var salesByKey = rev.GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => new { Name = g.First().ProductNameSnapshot, Net = g.Sum(x => x.Net), Gross = g.Sum(x => x.Gross), Qty = g.Sum(x => x.Qty) });
        var totals = new Dictionary<Guid, (string Name, decimal Qty, decimal Gross, decimal Net)>();
        foreach (var kv in salesByKey)
        {
            totals[kv.Key] = (kv.Value.Name, kv.Value.Qty, kv.Value.Gross, kv.Value.Net);
        }
        // Worked example: net 200.00 and cost 50.00 give profit 150.00 and percentage 25.00; with
        // net 0 or below the percentage is null instead of dividing.
        return totals.Select(kv =>
        {
            // Cost and net are rounded with MoneyMath before the subtraction, so profit equals the
            // difference of the two displayed amounts.
            var saleCostRounded = MoneyMath.Round(saleCost.GetValueOrDefault(kv.Key, 0m));
            var netRounded = MoneyMath.Round(kv.Value.Net);
            return new ProductProfitDto(kv.Key, kv.Value.Name, kv.Value.Qty, MoneyMath.Round(kv.Value.Gross), netRounded, saleCostRounded,
                netRounded - saleCostRounded,
                netRounded > 0m ? Math.Round(saleCostRounded / netRounded * 100m, 2, MidpointRounding.AwayFromZero) : null);
        })
            .OrderByDescending(p => p.Net)
            .ToList();
    }

    /// <summary>
    /// Valoarea curentă a stocului pe gestiune; gestiunile virtuale sunt excluse.
    /// </summary>
    public async Task<IReadOnlyList<ValuationByWarehouseDto>> GetValuationByWarehouseAsync(
        POSDbContext db,
        CancellationToken ct)
    {
        // All warehouse names are loaded, including those that end up with no level rows.
        var whMap = await db.StockWarehouses.AsNoTracking().Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        // Level rows in any virtual warehouse are excluded before grouping, so they never add to
        // the valuation.
        var virtIds = VirtualKinds.All.Select(VirtualKinds.WarehouseId).ToHashSet();
        var lv = await db.StockLevels.AsNoTracking().Where(l => !virtIds.Contains(l.WarehouseId)).ToListAsync(ct);

        // A warehouse with no name entry is labelled by the first 8 hex characters of its Guid;
        // each row counts level rows and sums OnHand and CostTotal, ordered by Value, highest
        // first.
        return lv.GroupBy(l => l.WarehouseId)
            .Select(g => new ValuationByWarehouseDto(g.Key, whMap.GetValueOrDefault(g.Key) ?? g.Key.ToString("N").Substring(0, 8),
                g.Count(), g.Sum(l => l.OnHand), g.Sum(l => l.CostTotal)))
            .OrderByDescending(v => v.Value)
            .ToList();
    }

    /// <summary>
    /// Nivelurile materializate pe gestiune pentru un articol.
    /// </summary>
    public async Task<IReadOnlyList<StockWarehouseLevelDto>> GetWarehouseLevelsAsync(
        POSDbContext db,
        Guid stockItemId,
        CancellationToken ct)
    {
        // Materialised level rows for the one item are loaded first, and then names are looked up
        // only for the warehouses they reference.
        var levels = await db.StockLevels.AsNoTracking().Where(l => l.StockItemId == stockItemId).ToListAsync(ct);
        var names = await db.StockWarehouses.AsNoTracking()
            .Where(w => levels.Select(l => l.WarehouseId).Contains(w.Id)).Select(w => new { w.Id, w.Name })
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        // Rows are passed through VirtualKinds.Explode before mapping; a missing warehouse name
        // falls back to the full Guid string.
        return VirtualKinds.Explode(levels)
            .Select(l => new StockWarehouseLevelDto(l.WarehouseId, names.GetValueOrDefault(l.WarehouseId) ?? l.WarehouseId.ToString(), l.OnHand))
            .ToList();
    }

    /// <summary>Mișcările cu filtre (sortare invariabil crono pentru istoric).</summary>
    public async Task<IReadOnlyList<StockMovementDto>> GetMovementsAsync(
        POSDbContext db,
        Guid? stockItemId,
        Guid? warehouseId,
        Galvotec.Pos.Contracts.Inventory.StockMovementType? type,
        DateOnly? from,
        DateOnly? to,
        Guid? stockDocumentId,
        Guid? orderId,
        int take,
        CancellationToken ct)
    {
        // Each supplied filter narrows the query with AND; a null parameter adds no condition.
        var q = db.StockMovements.AsNoTracking().AsQueryable();

        if (stockItemId.HasValue)
        {
            q = q.Where(x => x.StockItemId == stockItemId.Value);
        }

        if (warehouseId.HasValue)
        {
            q = q.Where(x => x.WarehouseId == warehouseId.Value);
        }

        if (type.HasValue)
        {
            // The contract enum is cast to the core enum by numeric value, so both must keep
            // matching member values.
            q = q.Where(x => x.Type == (StockMovementType)type.Value);
        }

        if (from.HasValue)
        {
            q = q.Where(x => x.BusinessDate >= from.Value);
        }

        if (to.HasValue)
        {
            q = q.Where(x => x.BusinessDate <= to.Value);
        }

        if (stockDocumentId.HasValue)
        {
            q = q.Where(x => x.DocumentId == stockDocumentId.Value);
        }

        if (orderId.HasValue)
        {
            q = q.Where(x => x.OrderId == orderId.Value);
        }

        // Worked example: take 0 becomes 1 and take 1000 becomes 500.
        take = Math.Clamp(take, 1, 500);

        // Newest first by OccurredAt, with Sequence breaking ties. Virtual-warehouse rows are
        // dropped after Take, so the list can hold fewer than take rows.
        var list = (await q.OrderByDescending(x => x.OccurredAt).ThenByDescending(x => x.Sequence)
            .Take(take)
            .ToListAsync(ct)).Where(m => VirtualKinds.Real(m.WarehouseId)).ToList();

        // Item, warehouse and document lookups are each one batched query over the distinct ids in
        // the page.
        var itemIds = list.Select(x => x.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(x => x.Id, ct);

        var whIds = list.Select(x => x.WarehouseId).Distinct().ToList();
        var warehouses = await db.StockWarehouses.AsNoTracking()
            .Where(w => whIds.Contains(w.Id))
            .Select(w => new { w.Id, w.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // Only movements tied to a document add a document id; the others get a null public
        // number.
        var docIds = list.Where(x => x.DocumentId is not null).Select(x => x.DocumentId!.Value).Distinct().ToList();
        var docs = await db.StockDocuments.AsNoTracking()
            .Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.PublicNumber })
            .ToDictionaryAsync(x => x.Id, x => x.PublicNumber, ct);

        return list.Select(m => new StockMovementDto(
            m.Id,
            m.Sequence,
            m.Type,
            m.StockItemId,
            items.GetValueOrDefault(m.StockItemId)?.Name,
            InventoryMapping.ToDto(items.GetValueOrDefault(m.StockItemId)?.Unit ?? StockUnit.Piece),
            m.WarehouseId,
            warehouses.GetValueOrDefault(m.WarehouseId),
            m.Quantity,
            m.UnitCost,
            m.TotalCost,
            m.OccurredAt,
            m.BusinessDate,
            m.DocumentId,
            m.DocumentId is not null ? docs.GetValueOrDefault(m.DocumentId.Value) : null,
            m.OrderId,
            m.OrderLineId,
            m.ProductId,
            m.IsReversal,
            m.Reason,
            m.UserName)).ToList();
    }

    /// <summary>Lista documentelor de stoc cu filtre (tip, status, gestiune, stație, perioadă) pentru UI.</summary>
    public async Task<IReadOnlyList<StockDocumentSummaryDto>> GetDocumentsAsync(
        POSDbContext db,
        DateOnly? from,
        DateOnly? to,
        StockDocumentType? type,
        StockDocumentStatus? status,
        Guid? warehouseId,
        Guid? stationId,
        int take,
        CancellationToken ct)
    {
        var q = db.StockDocuments.AsNoTracking().AsQueryable();

        if (from.HasValue)
        {
            q = q.Where(d => d.BusinessDate >= from.Value);
        }

        if (to.HasValue)
        {
            q = q.Where(d => d.BusinessDate <= to.Value);
        }

        if (stationId.HasValue)
        {
            q = q.Where(d => d.StationId == stationId.Value);
        }

        if (type.HasValue)
        {
            q = q.Where(d => d.Type == type.Value);
        }

        if (status.HasValue)
        {
            q = q.Where(d => d.Status == status.Value);
        }

        if (warehouseId.HasValue) q = q.Where(d => d.WarehouseId == warehouseId.Value);

        // Newest documents by CreatedAt first; take 0 or below gives 200 rows and anything above
        // 5000 is capped at 5000.
        var rows = await q.OrderByDescending(d => d.CreatedAt).Take(take <= 0 ? 200 : Math.Min(take, 5000)).ToListAsync(ct);
        // Every warehouse name is loaded so InventoryMapping.ToSummary can resolve names from one
        // dictionary.
        var names = await db.StockWarehouses.AsNoTracking().Select(w => new { w.Id, w.Name }).ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        return rows.Select(d => InventoryMapping.ToSummary(d, names)).ToList();
    }

    /// <summary>Alerte stoc: jos, negativ, înghețat (mișcări absente X zile).</summary>
    public async Task<StockAlertsDto> GetAlertsAsync(POSDbContext db, int days, CancellationToken ct)
    {
        var lv = await GetLevelsAsync(db, null, null, true, null, null, 0, ct);
        // An item is low when stock is above zero and at or below a positive reorder point; with
        // reorder point 5, on-hand 3 counts, while on-hand 0 or reorder point 0 does not.
        var idsLow = lv.Where(x => x.OnHand > 0 && x.ReorderPoint > 0 && x.OnHand <= x.ReorderPoint)
            .Select(x => x.Id).ToList();
        // The full item list is requested only when at least one low item exists.
        var lowItems = idsLow.Count == 0 ? Array.Empty<StockItemDto>()
            : (await GetItemsAsync(db, true, null, null, null, 0, ct)).Where(i => idsLow.Contains(i.Id)).ToArray();
        // Negative alerts come from the Stock field, while low alerts use OnHand.
        var neg = lv.Where(x => x.Stock < 0).Select(x => x.Id).ToList();
        // Only active items are checked for inactivity.
        var ids = await db.StockItems.AsNoTracking().Where(i => i.Active).Select(i => i.Id).ToListAsync(ct);
        // Inactivitate = ultima mișcare REALĂ a produsului (envelope), nu ora startului aplicației.
        var lastAny = await db.StockMovements.AsNoTracking()
            .Where(m => ids.Contains(m.StockItemId))
            .GroupBy(m => m.StockItemId)
            .Select(g => new { g.Key, X = g.Max(x => x.OccurredAt) })
            .ToDictionaryAsync(g => g.Key, g => g.X, ct);
        // The sign of days is dropped, so days of -7 and 7 both give a cutoff seven days back from
        // now in UTC.
        var minU = DateTimeOffset.UtcNow.AddDays(-Math.Abs(days));
        // An item is stagnant when its newest movement is older than the cutoff, or when it has no
        // movement at all.
        var stagnant = ids.Where(id => !lastAny.TryGetValue(id, out var a) || a < minU).ToList();
        // The union of stagnant, low and negative ids, without duplicates, is loaded once and
        // shared by both Map calls.
        var map = await IdnMapAsync(db, stagnant.Concat(idsLow).Concat(neg).Distinct(), ct);
        var items = await StockQueries.LoadAsync(db, stagnant.Concat(idsLow).Concat(neg).Distinct(), ct);
        return new StockAlertsDto(lowItems, StockQueries.Map(stagnant, items, map), StockQueries.Map(neg, items, map));
    }

    /// <summary>
    /// Tabloul de bord al stocului: valoarea stocului pe gestiuni pentru perioada cerută.
    /// </summary>
    public async Task<StockDashboardDto> GetDashboardAsync(
        POSDbContext db,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        // The valuation reflects current level rows: from and to are only echoed into the result,
        // and the day series and top-product lists stay empty.
        var byWarehouse = await GetValuationByWarehouseAsync(db, ct);
        return new StockDashboardDto(
            from,
            to,
            byWarehouse.Sum(x => x.Value),
            byWarehouse,
            Array.Empty<DaySerieDto>(),
            Array.Empty<TopProductDto>());
    }
}
