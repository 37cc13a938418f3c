/*
 * Records counted stock quantities on count documents, either as a one-item adjustment posted
 * right away or as line edits to an existing count document. AdjustItemAsync checks permissions
 * and the warehouse, builds a numbered count document for the business date and sets one count
 * line against the item's warehouse balance. It then posts that document into movements using
 * on-hand totals, saves both, and reloads the document as a DTO. CountApplyLinesAsync applies
 * removals first and then sets each requested line from items loaded in one query; it does not
 * save.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Settings;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    public async Task<StockDocumentDto> AdjustItemAsync(Guid id, StockItemAdjustRequest r, CancellationToken ct = default)
    {
        var ctx = await contexts.CreateAsync(nameof(AdjustItemAsync), false, ct);
        ctx.Require(Permission.StockManage);
        // The approval permission is required only when the settings flag is set; FirstAsync
        // throws if the singleton settings row is missing.
        bool needsApproval = await db.Settings.AsNoTracking().Where(s => s.Id == RestaurantSettings.SingletonId)
            .Select(s => s.StockAdjustNeedsApproval).FirstAsync(ct);
        if (needsApproval) ctx.Require(Permission.StockApproveCount);
        await EnsureWarehouseAsync(r.WarehouseId, ct);

        var item = await db.StockItems.Include(i => i.Conversions).FirstOrDefaultAsync(i => i.Id == id, ct)
                   ?? throw new NotFoundException(nameof(StockItem), id);
        // Evrak bağlamı tüm yetkilerle kurulur; kullanıcı ve onaylayan korunur.
        var docCtx = new OpContext(ctx.UserId, ctx.UserName,
            PermissionNames.All, ctx.Now, ctx.DeviceId,
            approver: ctx.Approver);

        int n = await NextDocumentNumberAsync(StockDocumentType.Count, ct);
        DateOnly biz = await clock.GetBusinessDateAsync(db, ct);
        var doc = new StockDocument(StockDocumentType.Count, n, biz, r.WarehouseId, docCtx);
        doc.SetNote(string.IsNullOrWhiteSpace(r.Note) ? "Stok Düzeltme" : r.Note!);

        var balances = await WarehouseBalancesAsync(r.WarehouseId, [id], ct);
        // An item with no balance in this warehouse falls back to the default value from
        // GetValueOrDefault.
        doc.SetCount(item, r.CountedQuantity, balances.GetValueOrDefault(id),
            unit: null, conversionId: null, docCtx);

        var items = new Dictionary<Guid, StockItem> { [id] = item };
        var onHand = await OnHandTotalsAsync([id], ct);
        var movements = StockPosting.Post(doc, items, onHand, docCtx);

        // The document and its posted movements are added together so SaveDocumentAsync stores
        // them as one batch.
        db.StockDocuments.Add(doc);
        db.StockMovements.AddRange(movements);
        await SaveDocumentAsync(doc, ct);

        return await GetDocumentAsync(doc.Id, ct);
    }

    public async Task CountApplyLinesAsync(StockDocument doc, OpContext ctx,
        IReadOnlyList<CountLineRequest> lines,
        IReadOnlyList<Guid> remove, CancellationToken ct)
    {
        // Removals run before any additions, and they still run when no lines are given; the early
        // return only skips loading items.
        foreach (Guid lineId in remove) doc.RemoveCountLine(lineId, ctx);
        if (lines.Count == 0) return;

        var itemIds = lines.Select(l => l.StockItemId).Distinct().ToList();
        // Ids are de-duplicated for the query, but several lines may still look up the same item.
        var items = await db.StockItems.AsNoTracking().Include(i => i.Conversions).Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var balances = await WarehouseBalancesAsync(doc.WarehouseId, itemIds, ct);
        foreach (var l in lines)
        {
            // An unknown item id aborts the call, but removals and earlier lines have already
            // changed the in-memory document.
            StockItem item = items.GetValueOrDefault(l.StockItemId) ?? throw new NotFoundException(nameof(StockItem), l.StockItemId);
            doc.SetCount(item, l.CountedQuantity, balances.GetValueOrDefault(item.Id),
                InventoryMapping.ToCore(l.Unit), l.ConversionId, ctx);
        }
    }
}
