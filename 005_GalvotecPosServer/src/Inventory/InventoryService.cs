/*
 * Serves inventory reads and stock-document writes over PosDbContext. Read methods query without
 * tracking, page through clamped page sizes, and add on-hand totals and linked product names for
 * the rows returned. Purchase, opening, transfer, waste, supplier return and branch transfer each
 * pass a document type, a warehouse, an operation name and a configuring callback through
 * BookForwardAsync. Counts have a lifecycle: start creates and saves a Count document, line edits
 * and cancel load a tracked document and save it, and approval posts it. Each count step first
 * builds an operation context with contexts.CreateAsync.
 */
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;
using Microsoft.EntityFrameworkCore;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Envanter iş mantığı: kalemler, depolar, tedarikçiler, reçeteler, modifier stok etkileri ve stok belgeleri.
/// Stok hareketi yalnız <see cref="StockDocument"/> belgesinden doğar.
/// </summary>
public sealed partial class InventoryService(PosDbContext db, OpContextFactory contexts, BusinessClock clock)
{
    /// <summary>Maliyet düzeltmesi işlem adı.</summary>
    public const string CostCorrectOperation = "stock.cost-correct";

    /// <summary>Kalem kümesi için "şimdiki" toplam miktar (tüm depolar).</summary>
    public Task<Dictionary<Guid, decimal>> OnHandTotalsAsync(IReadOnlyCollection<Guid> itemIds, CancellationToken ct) =>
        SumQuantitiesByItemAsync(itemIds, ct);

    /// <summary>Tek deponun kalem bakiyeleri; hareketi olmayan kalem sıfır döner.</summary>
    public async Task<Dictionary<Guid, decimal>> WarehouseBalancesAsync(
        Guid warehouseId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        // The existence check comes first, so an unknown warehouse raises NotFoundException
        // instead of quietly returning all-zero balances.
        var exists = await db.Warehouses.AnyAsync(w => w.Id == warehouseId, ct);
        if (!exists) throw new NotFoundException("Depo", warehouseId);
        var balances = await GetOnHandAsync(warehouseId, itemIds, ct);
        // Distinct stops ToDictionary from throwing on repeated ids, and ids with no balance map
        // to 0. For example, ids [A, A, B] with balances {A: 5} give {A: 5, B: 0}.
        return itemIds.Distinct().ToDictionary(id => id, id => balances.GetValueOrDefault(id));
    }

    // ─── Kalemler ────────────────────────────────────────────────────

    /// <summary>Kalem listesi — üst sınırlı, burada sınırsız liste yok.</summary>
    public async Task<PagedResult<StockItemDto>> ListItemsAsync(
        string? search, string? group, bool? includeInactive, int? page, int? pageSize, CancellationToken ct)
    {
        // Ordering by Name before paging keeps page contents stable. AsQueryable lets the later
        // Where calls be assigned back to the same variable.
        var query = db.StockItems.AsNoTracking().Include(i => i.Conversions).OrderBy(i => i.Name).AsQueryable();
        // Inactive items are left out unless includeInactive is explicitly true, so null behaves
        // like false.
        if (includeInactive != true) query = query.Where(i => i.IsActive);
        if (!string.IsNullOrWhiteSpace(group))
        {
            // The group filter is an exact match on the trimmed value.
            var g = group.Trim();
            query = query.Where(i => i.Group == g);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // A term matches as a substring of the name, the code or the barcode, and the null
            // checks skip items that have no code or barcode.
            query = query.Where(i => i.Name.Contains(term)
                || (i.Code != null && i.Code.Contains(term))
                || (i.Barcode != null && i.Barcode.Contains(term)));
        }

        var take = Math.Clamp(pageSize ?? Paging.DefaultPageSize, 1, Paging.MaxPageSize);   // bu ucun üst sınırı
        // A null page, or a page below 1, becomes page 1. For example, page 3 with take 20 gives
        // skip 40, and page 0 gives skip 0.
        var skip = Math.Max(0, ((page ?? 1) < 1 ? 1 : page ?? 1) - 1) * take;

        // Satış ürününe bağlı kalemlerde ürün adı da döner.
        var total = await query.CountAsync(ct);
        // The total was counted on the filtered query before Skip and Take, so it covers every
        // match and not just this page.
        var items = await query.Skip(skip).Take(take).ToListAsync(ct);
        // Product names and on-hand totals are fetched for this page's items only, with one
        // batched lookup each instead of one per item.
        var names = await SaleNamesAsync(items, ct);
        var onHand = await OnHandTotalsAsync(items.Select(i => i.Id).ToList(), ct);
        // The page number is recomputed from skip and take (40 / 20 + 1 = 3), so the result
        // reports the normalized page and not the raw input.
        return new PagedResult<StockItemDto>(
            items.Select(i => i.ToDto(onHand.GetValueOrDefault(i.Id), SaleName(names, i))).ToList(), skip / take + 1, take, total);
    }

    public async Task<StockItemDto> GetItemAsync(Guid id, CancellationToken ct)
    {
        // A missing id throws NotFoundException before any balance lookup runs.
        var item = await db.StockItems.AsNoTracking().Include(i => i.Conversions).FirstOrDefaultAsync(i => i.Id == id, ct)
            ?? throw new NotFoundException("Stok kalemi", id);
        // Totals are looked up for a single-element id collection, and GetValueOrDefault gives 0
        // when the item has no entry.
        var onHand = await OnHandTotalsAsync([id], ct);
        return item.ToDto(onHand.GetValueOrDefault(id), SaleName(await SaleNamesAsync([item], ct), item));
    }

    /// <summary>Satış kartını bağlanmış her kalemden bir kez çözer (toplu).</summary>
    private async Task<Dictionary<Guid, string?>> SaleNamesAsync(
        IReadOnlyCollection<StockItem> items, CancellationToken ct)
    {
        // Only items with a linked product count, and Distinct means a product shared by several
        // items is fetched once.
        var ids = items.Where(i => i.LinkedProductId.HasValue).Select(i => i.LinkedProductId!.Value).Distinct().ToList();
        var map = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // The values are widened to string? to match the return type that SaleName reads from.
        return map.ToDictionary(k => k.Key, k => (string?)k.Value);
    }

    /// <summary>
    /// An unlinked item, or a linked product id that is not in the map, yields null.
    /// </summary>
    private static string? SaleName(Dictionary<Guid, string?> names, StockItem i) =>
        i.LinkedProductId is { } pid ? names.GetValueOrDefault(pid) : null;

    /// <summary>Tüm alan haritalaması tek yerde — oluşturma ve güncelleme aynı alanları yazar.</summary>
    private static void ApplyRequest(StockItem item, StockItemRequest r)
    {
        // The request Kind is converted to the core enum by its numeric value.
        item.Update(r.Name, (Galvotec.Pos.Core.Inventory.StockItemKind)r.Kind, r.Code, r.Group, r.Barcode, r.MinQuantity, r.TracksExpiry,
            r.DefaultWarehouseId, r.IsActive);
        // Conversions are handed over as (Id, Name, Factor) tuples for the item to reconcile with
        // its current list.
        item.SyncConversions(r.Conversions.Select(c => (c.Id, c.Name, c.Factor)));
        // This runs after SyncConversions, so it sees the conversion list from this same request.
        item.SetDefaultPurchaseUnit(r.DefaultPurchaseUnitName);
    }

    // ─── Depolar ─────────────────────────────────────────────────────

    public async Task<IReadOnlyList<WarehouseDto>> ListWarehousesAsync(bool? includeInactive, CancellationToken ct)
    {
        var q = db.Warehouses.AsNoTracking().OrderBy(w => w.Name);
        // Inactive warehouses are included only when includeInactive is true.
        var list = await (includeInactive == true ? q : q.Where(w => w.IsActive)).ToListAsync(ct);
        return list.Select(w => w.ToDto()).ToList();
    }

    // ─── Tedarikçiler ────────────────────────────────────────────────

    /// <summary>Tedarikçi listesi — en fazla 200 kayıt.</summary>
    public async Task<IReadOnlyList<SupplierDto>> ListSuppliersAsync(string? search, bool? includeInactive, CancellationToken ct)
    {
        var query = db.Suppliers.AsNoTracking().OrderBy(s => s.Name).AsQueryable();
        // Inactive suppliers are excluded unless explicitly requested.
        if (includeInactive != true) query = query.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The search matches the supplier name or the tax number by substring, and the check
            // skips suppliers with no tax number.
            query = query.Where(s => s.Name.Contains(term) || (s.TaxNumber != null && s.TaxNumber.Contains(term)));
        }
        // The list is capped at 200 rows, with no paging and no total count.
        var list = await query.Take(200).ToListAsync(ct);
        return list.Select(s => s.ToDto()).ToList();
    }

    // ─── Belgeler ────────────────────────────────────────────────────

    public async Task<StockDocumentDto> PurchaseAsync(PurchaseRequest r, CancellationToken ct)
    {
        // The supplier is resolved before booking, so both the id and the name are available for
        // the document.
        var (supplierId, supplierName) = await ResolveSupplierAsync(r.SupplierId, r.SupplierName, ct);
        return await BookForwardAsync(StockDocumentType.Purchase, r.WarehouseId, RequiredStockOps.DocumentCreate, r.Lines, d =>
        {
            // The callback runs on the new document to set the supplier and invoice details and
            // the note.
            d.SetSupplier(supplierId, supplierName, r.InvoiceNo, r.InvoiceDate);
            d.SetNote(r.Note);
        }, ct);
    }

    /// <summary>
    /// Opening stock is booked under the OpeningStockSet operation rather than the general
    /// document-create operation.
    /// </summary>
    public Task<StockDocumentDto> OpeningAsync(OpeningStockRequest r, CancellationToken ct) =>
        BookForwardAsync(StockDocumentType.Opening, r.WarehouseId, RequiredStockOps.OpeningStockSet, r.Lines, d =>
        {
            d.SetNote(r.Note);
        }, ct);

    public async Task<StockDocumentDto> TransferAsync(TransferRequest r, CancellationToken ct)
    {
        // Only the target warehouse is checked here. The source warehouse becomes the document's
        // own warehouse through BookForwardAsync.
        await EnsureWarehouseAsync(r.ToWarehouseId, ct);
        return await BookForwardAsync(StockDocumentType.Transfer, r.FromWarehouseId, RequiredStockOps.Transfer, r.Lines, d =>
        {
            d.SetTransferTarget(r.ToWarehouseId);
            d.SetNote(r.Note);
        }, ct);
    }

    public Task<StockDocumentDto> WasteAsync(WasteRequest r, CancellationToken ct) =>
        BookForwardAsync(StockDocumentType.Waste, r.WarehouseId, RequiredStockOps.Waste, r.Lines,
            d =>
            {
                // The request's waste reason is converted to the core enum by its numeric value.
                d.SetWasteReason((Galvotec.Pos.Core.Inventory.WasteReason)r.Reason);
                d.SetNote(r.Note);
            }, ct);

    public async Task<StockDocumentDto> SupplierReturnAsync(SupplierReturnRequest r, CancellationToken ct)
    {
        var (supplierId, supplierName) = await ResolveSupplierAsync(r.SupplierId, r.SupplierName, ct);
        return await BookForwardAsync(StockDocumentType.SupplierReturn, r.WarehouseId, RequiredStockOps.ReturnSupplier, r.Lines, d =>
        {
            // For a supplier return the invoice date is passed as null, so only the invoice number
            // is recorded.
            d.SetSupplier(supplierId, supplierName, r.InvoiceNo, null);
            d.SetNote(r.Note);
        }, ct);
    }

    /// <summary>Merkez ↔ şube devri — giden ya da gelen şube belgesi.</summary>
    public async Task<StockDocumentDto> BranchTransferAsync(BranchTransferRequest r, bool outbound, CancellationToken ct)
    {
        // The outbound flag picks a matching document type and operation: an outgoing document
        // with BranchSupply, or an incoming one with BranchConsume.
        var type = outbound ? StockDocumentType.BranchTransferOut : StockDocumentType.BranchTransferIn;
        var op = outbound ? RequiredStockOps.BranchSupply : RequiredStockOps.BranchConsume;
        return await BookForwardAsync(type, r.WarehouseId, op, r.Lines, d =>
        {
            // The branch code is normalized, so " ist01 " is stored as "IST01".
            d.SetBranchCounterparty(r.BranchCode.Trim().ToUpperInvariant(), r.ExternalReference);
            d.SetNote(r.Note);
        }, ct);
    }

    public async Task<PagedResult<StockDocumentSummaryDto>> ListDocumentsAsync(
        Galvotec.Pos.Contracts.Inventory.StockDocumentType? type, Galvotec.Pos.Contracts.Inventory.StockDocumentStatus? status,
        DateOnly? from, DateOnly? to, Guid? supplierId, int? page, int? pageSize, CancellationToken ct)
    {
        // Lines are loaded so that each summary can be built from its document's lines.
        var query = db.StockDocuments.AsNoTracking().Include(d => d.Lines).AsQueryable();
        if (type is not null)
        {
            // The contract enum is converted to the core enum by its numeric value, and the same
            // is done for status below.
            var docType = (StockDocumentType)type.Value;
            query = query.Where(d => d.Type == docType);
        }
        if (status is not null)
        {
            var docStatus = (Galvotec.Pos.Core.Inventory.StockDocumentStatus)status.Value;
            query = query.Where(d => d.Status == docStatus);
        }
        // Both date bounds are inclusive on BusinessDate.
        if (from is not null) query = query.Where(d => d.BusinessDate >= from);
        if (to is not null) query = query.Where(d => d.BusinessDate <= to);
        if (supplierId is not null) query = query.Where(d => d.SupplierId == supplierId);

        var take = Math.Clamp(pageSize ?? Paging.DefaultPageSize, 1, Paging.MaxPageSize);
        // The paging rules are the same as in ListItemsAsync.
        var skip = Math.Max(0, ((page ?? 1) < 1 ? 1 : page ?? 1) - 1) * take;
        var total = await query.CountAsync(ct);
        // Count runs on the filtered query before paging, so total covers every match. Newest
        // documents come first.
        var documents = await query.OrderByDescending(d => d.CreatedAt).Skip(skip).Take(take).ToListAsync(ct);
        // All warehouses are read once to resolve names.
        var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        // The page number is derived from skip and take, as in ListItemsAsync.
        return new PagedResult<StockDocumentSummaryDto>(
            documents.Select(d => d.ToSummary(warehouses)).ToList(), skip / take + 1, take, total);
    }

    /// <summary>İleri yönlü belge akışının ortak çekirdeği (alış, açılış, transfer, fire, iade, şube devri).</summary>
    private async Task<StockDocumentDto> BookForwardAsync(StockDocumentType type, Guid warehouseId, string operation,
        IReadOnlyList<StockDocumentLineRequest> lines, Action<StockDocument> configure, CancellationToken ct)
    {
        // The document is created, posted and saved in one step with the operation's context.
        return await CreateDocumentAsync(operation, type, warehouseId, lines, configure, ct);
    }

    // ─── Sayım ───────────────────────────────────────────────────────

    /// <summary>Sayım belgesi başlatır: satırlar işlenir, belge eklenip kaydedilir.</summary>
    public async Task<StockDocumentDto> StartCountAsync(StartCountRequest r, CancellationToken ct)
    {
        // The context is built, and its permission checked, before the warehouse lookup and before
        // a document number is drawn.
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        ctx.Require(Permission.StockCount);
        await EnsureWarehouseAsync(r.WarehouseId, ct);
        var number = await NextDocumentNumberAsync(StockDocumentType.Count, ct);
        // The business date comes from the clock, which reads it through the same DbContext.
        var opDate = await clock.GetBusinessDateAsync(db, ct);
        // The context is passed to the constructor so the document is created with the operation's
        // context.
        var doc = new StockDocument(StockDocumentType.Count, number, opDate, r.WarehouseId, ctx);
        doc.SetNote(r.Note);
        // An empty removal list is passed because a newly started count has no lines to remove.
        await CountApplyLinesAsync(doc, ctx, r.Lines, [], ct);
        // The document is added before saving, so SaveDocumentAsync persists it together with its
        // lines.
        db.StockDocuments.Add(doc);
        await SaveDocumentAsync(doc, ct);
        // The saved document is read back through GetDocumentAsync to build the returned DTO.
        return await GetDocumentAsync(doc.Id, ct);
    }

    /// <summary>Bekleyen sayıma satır ekler, günceller ya da siler.</summary>
    public async Task<StockDocumentDto> SetCountLinesAsync(Guid id, CountLinesRequest r, CancellationToken ct)
    {
        // Line edits use the same operation name and the same StockCount permission as starting a
        // count.
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        ctx.Require(Permission.StockCount);
        // LoadDocumentAsync returns a tracked document, so the line changes are picked up by
        // SaveChangesAsync.
        var doc = await LoadDocumentAsync(id, ct);
        await CountApplyLinesAsync(doc, ctx, r.Lines, r.RemoveItemIds, ct);
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(id, ct);
    }

    /// <summary>Bekleyen sayımı onaylar (düzeltme hareketleri üretilir).</summary>
    public async Task<StockDocumentDto> ApproveCountAsync(Guid id, CancellationToken ct)
    {
        // The context is built with the start-count operation name, but only the approve-count
        // permission is checked.
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        // Approval needs the approve-count permission; posting the count produces the adjustment
        // movements and saves them.
        ctx.Require(Permission.StockApproveCount);
        // Only the id is passed on, and PostDocumentAsync does the rest of the approval work.
        return await PostDocumentAsync(id, ct);
    }

    /// <summary>Bekleyen sayımı iptal eder.</summary>
    public async Task<StockDocumentDto> CancelCountAsync(Guid id, CancelCountRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        var doc = await LoadDocumentAsync(id, ct);
        // The context is passed to CancelCount together with the reason.
        doc.CancelCount(r.Reason, ctx);
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(id, ct);
    }

    private async Task<StockDocument> LoadDocumentAsync(Guid id, CancellationToken ct)
    {
        // The document is tracked and loaded with its lines because callers change it and then
        // save.
        var doc = await db.StockDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id, ct);
        // A missing document throws NotFoundException labelled with the type name StockDocument.
        return doc ?? throw new NotFoundException(nameof(StockDocument), id);
    }

    /// <summary>Belgeyi, hareketleri ve stok zinciriyle birlikte tek kayıtta yazar.</summary>
    private async Task SaveDocumentAsync(StockDocument doc, CancellationToken ct) =>
        await db.SaveChangesAsync(ct);
}
