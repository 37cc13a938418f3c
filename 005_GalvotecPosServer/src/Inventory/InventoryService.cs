using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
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
        StockDocument.OnHandTotalsAsync(db, itemIds, ct);

    /// <summary>Tek deponun kalem bakiyeleri; hareketi olmayan kalem sıfır döner.</summary>
    public async Task<Dictionary<Guid, decimal>> WarehouseBalancesAsync(
        Guid warehouseId, IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        var exists = await db.Warehouses.AnyAsync(w => w.Id == warehouseId, ct);
        // The warehouse is checked first, so an unknown id is reported as not found instead of
        // returning all-zero balances.
        if (!exists) throw NotFound(RID.IV0001);
        var balances = await StockDocument.OnHandBalancesAsync(db, warehouseId, ct);
        // Distinct prevents ToDictionary from throwing on repeated ids. An item with no movement
        // in this warehouse maps to 0 through GetValueOrDefault.
        return itemIds.Distinct().ToDictionary(id => id, id => balances.GetValueOrDefault(id));
    }

    // ─── Kalemler ────────────────────────────────────────────────────

    /// <summary>Kalem listesi — üst sınırlı, burada sınırsız liste yok.</summary>
    public async Task<PagedResult<StockItemDto>> ListItemsAsync(
        string? search, string? group, bool? includeInactive, int? page, int? pageSize, CancellationToken ct)
    {
        // Ordering by name comes before the filters, so paging stays stable across pages.
        var query = db.StockItems.AsNoTracking().OrderBy(i => i.Name).AsQueryable();
        // Inactive items are hidden unless includeInactive is explicitly true. A null value hides
        // them as well.
        if (includeInactive != true) query = query.Where(i => i.IsActive);
        if (!string.IsNullOrWhiteSpace(group))
        {
            var g = group.Trim();
            query = query.Where(i => i.Group == g);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // Search matches name, code or barcode, and skips null codes and barcodes.
            query = query.Where(i => i.Name.Contains(term)
                || (i.Code != null && i.Code.Contains(term))
                || (i.Barcode != null && i.Barcode.Contains(term)));
        }

        var take = Math.Clamp(pageSize ?? 50, 1, 200);   // bu ucun üst sınırı
        // A missing or below-one page counts as page 1, so skip is never negative. For example,
        // page 3 with pageSize 50 gives skip 100, while page 0 or null gives skip 0. pageSize is
        // clamped to 1..200, so 0 becomes 1 and 500 becomes 200.
        var skip = Math.Max(0, ((page ?? 1) < 1 ? 1 : page ?? 1) - 1) * take;

        // Satış ürününe bağlı kalemlerde ürün adı da döner.
        var total = await query.CountAsync(ct);
        var items = await query.Skip(skip).Take(take).ToListAsync(ct);
        // Sale names are resolved for the whole page in one query.
        var names = await SaleNamesAsync(items, ct);
        return new PagedResult<StockItemDto>(items.Select(i => Dto(i, SaleName(names, i))).ToList(), total, take, skip);
    }

    public async Task<StockItemDto> GetItemAsync(Guid id, CancellationToken ct)
    {
        var item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct)
            ?? throw NotFound(RID.IV0001);
        return Dto(item, SaleName(await SaleNamesAsync([item], ct), item));
    }

    /// <summary>Satış kartını bağlanmış her kalemden bir kez çözer (toplu).</summary>
    private async Task<Dictionary<Guid, string?>> SaleNamesAsync(
        IReadOnlyCollection<StockItem> items, CancellationToken ct)
    {
        // Each linked product is looked up once, however many items share it.
        var ids = items.Where(i => i.LinkedProductId.HasValue).Select(i => i.LinkedProductId!.Value).Distinct().ToList();
        var map = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Values are widened to nullable to match the map that SaleName expects.
        return map.ToDictionary(k => k.Key, k => (string?)k.Value);
    }

    /// <summary>
    /// An unlinked item, or a link to a product that no longer exists, yields a null sale name.
    /// </summary>
    private static string? SaleName(Dictionary<Guid, string?> names, StockItem i) =>
        i.LinkedProductId is { } pid ? names.GetValueOrDefault(pid) : null;

    public async Task<StockItemDto> CreateItemAsync(StockItemRequest r, CancellationToken ct)
    {
        // A fixture cannot carry a default purchase unit, and this is checked before any database
        // call.
        if (r.Kind == StockKind.Fixture && r.DefaultPurchaseUnitName is not null)
            throw Domain(RID.IV0009, "Demirbaş tek kullanım birimidir; varsayılan alım birimi gerekmez.");
        await EnsureWarehouseAsync(r.DefaultWarehouseId, ct);
        // The code is compared trimmed, so " A1" collides with an existing "A1".
        if (r.Code is not null && await db.StockItems.AnyAsync(i => i.Code == r.Code.Trim(), ct))
            throw Domain(RID.IV0010, $"\"{r.Code.Trim()}\" kodu zaten kullanılıyor.");
        await EnsureProductAsync(r.LinkedProductId, ct);

        var item = new StockItem(r.Name, r.Kind);
        ApplyRequest(item, r);
        db.StockItems.Add(item);
        await db.SaveChangesAsync(ct);
        return Dto(item, SaleName(await SaleNamesAsync([item], ct), item));
    }

    /// <summary>CurrentCost/doküman bağlantısı/tür değişmez — değiştirmek ayrı denetimli işlemdir.</summary>
    public async Task<StockItemDto> UpdateItemAsync(Guid id, StockItemRequest r, CancellationToken ct)
    {
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct) ?? throw NotFound(RID.IV0001);
        // The kind is compared before anything is written, so a kind change is refused with no
        // side effects.
        if (item.Kind != r.Kind) throw Domain(RID.IV0001, "Kalemin ham/demirbaş türü sonradan değiştirilemez.");
        if (r.Kind == StockKind.Fixture && r.DefaultPurchaseUnitName is not null)
            throw Domain(RID.IV0009, "Demirbaş tek kullanım birimidir; varsayılan alım birimi girilemez.");
        await EnsureWarehouseAsync(r.DefaultWarehouseId, ct);
        // The item itself is excluded, so keeping its own code is not a clash.
        if (r.Code is not null && await db.StockItems.AnyAsync(i => i.Id != id && i.Code == r.Code.Trim(), ct))
            throw Domain(RID.IV0010, $"\"{r.Code.Trim()}\" kodu zaten kullanılıyor.");
        await EnsureProductAsync(r.LinkedProductId, ct);

        ApplyRequest(item, r);
        await db.SaveChangesAsync(ct);
        return Dto(item, SaleName(await SaleNamesAsync([item], ct), item));
    }

    /// <summary>İşlem görmüş kalem tarihi bozmadan yalnız gizlenir.</summary>
    public async Task DeactivateItemAsync(Guid id, CancellationToken ct)
    {
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct) ?? throw NotFound(RID.IV0001);
        // The item is only deactivated, so documents that reference it keep working.
        item.Deactivate();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Tüm alan haritalaması tek yerde — oluşturma ve güncelleme aynı alanları yazar.</summary>
    private static void ApplyRequest(StockItem item, StockItemRequest r)
    {
        item.Update(r.Name, r.Kind, r.Code, r.Group, r.Barcode, r.MinQuantity, r.TracksExpiry,
            r.DefaultWarehouseId, r.IsActive);
        // Conversions are synced before the default purchase unit is set, so the unit can name a
        // conversion sent in the same request.
        item.SyncConversions(r.Conversions.Select(c => (c.Id, c.Name, c.Factor)));
        item.SetDefaultPurchaseUnit(r.DefaultPurchaseUnitName);
    }

    // ─── Depolar ─────────────────────────────────────────────────────

    public async Task<IReadOnlyList<WarehouseDto>> ListWarehousesAsync(bool? includeInactive, CancellationToken ct)
    {
        var q = db.Warehouses.AsNoTracking().OrderBy(w => w.Name);
        var list = await (includeInactive == true ? q : q.Where(w => w.IsActive)).ToListAsync(ct);
        return list.Select(WarehouseDto).ToList();
    }

    public async Task<WarehouseDto> SaveWarehouseAsync(Guid? id, WarehouseRequest r, CancellationToken ct)
    {
        var warehouse = id is null
            ? new Warehouse(r.Name)
            : await db.Warehouses.FirstOrDefaultAsync(w => w.Id == id, ct) ?? throw NotFound(RID.IV0001);
        // New warehouses take their name from the constructor, so only existing ones are renamed.
        if (id is not null) warehouse.Rename(r.Name);
        // Other defaults are cleared only when this warehouse becomes an active default. This
        // keeps at most one default.
        if (r.IsDefault && r.IsActive)
        {
            // Varsayılan depo en fazla bir tane olur.
            var current = await db.Warehouses.Where(w => w.IsDefault && w.Id != warehouse.Id).ToListAsync(ct);
            foreach (var w in current) w.ClearDefault();
        }
        // An existing default warehouse that is being deactivated loses its default flag.
        if (id is not null && !r.IsActive && warehouse.IsDefault) warehouse.ClearDefault();
        warehouse.Apply(r.Address, r.IsDefault, r.IsActive);

        if (id is null) db.Warehouses.Add(warehouse);
        await db.SaveChangesAsync(ct);
        return WarehouseDto(warehouse);
    }

    // ─── Tedarikçiler ────────────────────────────────────────────────

    /// <summary>Tedarikçi listesi — en fazla 200 kayıt.</summary>
    public async Task<IReadOnlyList<SupplierDto>> ListSuppliersAsync(string? search, bool? includeInactive, CancellationToken ct)
    {
        var query = db.Suppliers.AsNoTracking().OrderBy(s => s.Name).AsQueryable();
        if (includeInactive != true) query = query.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(s => s.Name.Contains(term) || (s.TaxNumber != null && s.TaxNumber.Contains(term)));
        }
        // The list has no paging and stops at the first 200 suppliers by name.
        var list = await query.Take(200).ToListAsync(ct);
        return list.Select(SupplierDto).ToList();
    }

    public async Task<SupplierDto> SaveSupplierAsync(Guid? id, SupplierRequest r, CancellationToken ct)
    {
        var supplier = id is null
            ? new Supplier(r.Name)
            : await db.Suppliers.FirstOrDefaultAsync(s => s.Id == id, ct) ?? throw NotFound(RID.IV0001);
        // As with warehouses, only an existing supplier is renamed here.
        if (id is not null) supplier.Rename(r.Name);
        supplier.Apply(r.TaxNumber, r.TaxOffice, r.Address, r.Phone, r.Email, r.IsActive);

        if (id is null) db.Suppliers.Add(supplier);
        await db.SaveChangesAsync(ct);
        return SupplierDto(supplier);
    }

    // ─── Reçeteler ───────────────────────────────────────────────────

    public async Task<IReadOnlyList<RecipeDto>> ListRecipesAsync(Guid? productId, CancellationToken ct)
    {
        var q = db.Recipes.AsNoTracking().Include(r => r.Lines).OrderBy(r => r.Name);
        var list = await (productId is null ? q : q.Where(r => r.ProductId == productId)).ToListAsync(ct);
        return await RecipeDtosAsync(list, ct);
    }

    public async Task<RecipeDto> GetRecipeAsync(Guid id, CancellationToken ct)
    {
        var recipe = await db.Recipes.AsNoTracking().Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == id, ct)
            ?? throw NotFound(RID.RC0001);
        return (await RecipeDtosAsync([recipe], ct)).Single();
    }

    public async Task<RecipeDto> UpsertRecipeAsync(RecipeRequest r, CancellationToken ct)
    {
        await EnsureProductAsync(r.ProductId, ct);
        if (r.OutputItemId is { } outputItem) await EnsureItemsAsync([outputItem], ct);
        var clash = await db.Recipes
            .FirstOrDefaultAsync(x => x.ProductId == r.ProductId && x.Name == r.Name.Trim(), ct);
        // When no Id is given, a recipe with the same product and trimmed name is reused instead
        // of adding a second one. This makes a create by name behave as an update.
        var recipe = r.Id is { } id
            ? await db.Recipes.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound(RID.RC0001)
            : clash ?? new Recipe();
        // The clash only matters when an explicit Id points at a different recipe. Renaming onto a
        // name already used by that product is then refused.
        if (clash is not null && clash.Id != recipe.Id)
            throw Domain(RID.RC0004, $"\"{r.Name.Trim()}\" adlı reçete ürüne zaten eklenmiş.");
        if (r.Id is not null) recipe.Rename(r.Name);
        recipe.Apply(r.ProductId, r.Description, r.OutputQuantity, r.OutputItemId);
        var existing = recipe.Lines.ToDictionary(l => l.Id);
        // Only incoming ids that belong to this recipe count as kept. Every current line not among
        // them is removed below.
        var incoming = r.Lines.Where(l => l.Id != null && existing.ContainsKey(l.Id.Value)).Select(l => l.Id!.Value).ToHashSet();
        // ToList copies the lines first, so removing them does not change the collection being
        // enumerated.
        foreach (var cut in recipe.Lines.Where(l => !incoming.Contains(l.Id)).ToList()) recipe.RemoveLine(cut.Id);
        foreach (var line in r.Lines)
        {
            if (line.Id is { } lineId) recipe.UpdateLine(lineId, line.Category, line.RawMaterialItemId, line.MaterialItemId, line.Quantity);
            else recipe.AddLine(line.Category, line.RawMaterialItemId, line.MaterialItemId, line.Quantity);
        }
        await db.SaveChangesAsync(ct);
        // Reçete değişince önceki üretim fişleri eskimiş olarak işaretlenir.
        await FlagStaleRecipeFichesAsync(r.ProductId, ct);
        return (await RecipeDtosAsync([recipe], ct)).Single();
    }

    public async Task DeleteRecipeAsync(Guid id, CancellationToken ct)
    {
        var recipe = await db.Recipes.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw NotFound(RID.RC0001);
        db.Recipes.Remove(recipe);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Toplu bileşen/varyant çözümü — her reçete için N+1 sorgusu yok.
    /// </summary>
    private async Task<IReadOnlyList<RecipeDto>> RecipeDtosAsync(IReadOnlyCollection<Recipe> recipes, CancellationToken ct)
    {
        var foodIds = recipes.SelectMany(r => r.Lines).Where(l => l.Category == RecipeLineCategory.Food)
            .Select(l => l.RawMaterialItemId!.Value).Distinct().ToList();
        var materialIds = recipes.SelectMany(r => r.Lines).Where(l => l.Category != RecipeLineCategory.Food)
            .Select(l => l.MaterialItemId!.Value).Distinct().ToList();
        var productIds = recipes.Select(r => r.ProductId).Distinct().ToList();
        var outputIds = recipes.Where(r => r.OutputItemId != null).Select(r => r.OutputItemId!.Value).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var outputs = await db.StockItems.AsNoTracking().Where(i => outputIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Name }).ToDictionaryAsync(i => i.Id, i => i.Name, ct);
        var ingredients = await db.StockItems.AsNoTracking().Where(i => foodIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Name, i.CurrentCost, i.IsActive })
            .ToDictionaryAsync(i => i.Id, ct);
        var materials = await db.StockItems.AsNoTracking().Where(i => materialIds.Contains(i.Id))
            .Select(i => new { i.Id, i.Name, i.CurrentCost, i.IsActive })
            .ToDictionaryAsync(i => i.Id, ct);
        var recipeIds = recipes.Select(r => r.Id).ToList();
        var sold = await db.Orders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Active).SelectMany(o => o.Lines)
            .Where(l => l.RecipeId != null && recipeIds.Contains(l.RecipeId!.Value))
            .GroupBy(l => l.RecipeId!.Value).Select(g => new { g.Key, qty = g.Sum(l => l.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.qty, ct);    // yalnız aktif siparişler
        var productions = await db.RecipeProductions.AsNoTracking()
            .Where(p => p.StockTakeId == null && recipeIds.Contains(p.RecipeId))
            .OrderBy(p => p.CreatedAt)
            .Select(p => new { p.RecipeId, p.Multiplier })
            .ToListAsync(ct);
        var baseline = new Dictionary<Guid, decimal>();
        foreach (var p in productions)
            baseline[p.RecipeId] = p.Multiplier < 1 ? 1 : p.Multiplier;
        var out_ = new List<RecipeDto>();
        foreach (var r in recipes)
        {
            var items_ = r.Lines.OrderBy(l => l.Category)
                .Select(l => {
                    var cat = l.Category == RecipeLineCategory.Food ? ingredients.GetValueOrDefault(l.RawMaterialItemId!.Value)
                        : materials.GetValueOrDefault(l.MaterialItemId!.Value);
                    // A line whose stock item no longer exists shows "?" with cost 0 and is
                    // flagged the same way as an inactive item, so the recipe still lists it.
                    return Dto(l, cat?.Name ?? "?", cat?.CurrentCost ?? 0, cat is null || !cat.IsActive);
                })
                .ToList();
            out_.Add(Dto(r, items_, products.GetValueOrDefault(r.ProductId), sold.GetValueOrDefault(r.Id),
                r.OutputItemId is null ? r.OutputQuantity : baseline.GetValueOrDefault(r.Id, 1m) * r.OutputQuantity,
                r.OutputItemId.HasValue ? outputs.GetValueOrDefault(r.OutputItemId.Value) : null));
        }
        return out_;
    }

    // ─── Modifier stok etkisi ────────────────────────────────────────

    /// <summary>Modifier verilirse yalnız onun kombinasyonları, verilmezse tümü.</summary>
    public async Task<IReadOnlyList<ModifierStockEffectDto>> ListModifierEffectsAsync(Guid? modifierId, CancellationToken ct)
    {
        var query = db.ModifierStockEffects.AsNoTracking().Include(e => e.Lines);
        var list = await (modifierId is null ? query : query.Where(e => e.ModifierId == modifierId))
            .OrderBy(e => e.ModifierId).ThenBy(e => e.OptionId).ToListAsync(ct);
        // Toplu dereferans — her kombinasyon için N+1 yok.
        var ids = list.Select(e => e.ModifierId).Concat(list.Select(e => e.OptionId))
            .Concat(list.SelectMany(e => e.Lines.Select(l => l.ItemId))).Distinct().ToList();
        var names = await db.Modifiers.AsNoTracking().Where(m => ids.Contains(m.Id)).ToDictionaryAsync(m => m.Id, ct);
        var opts = await db.ModifierOptions.AsNoTracking().Where(o => ids.Contains(o.Id)).ToDictionaryAsync(o => o.Id, ct);
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        // Missing modifiers, options or items fall back to resource identifiers instead of failing
        // the whole list.
        return list.Select(e => new ModifierStockEffectDto(e.ModifierId, names.GetValueOrDefault(e.ModifierId)?.Name ?? RID.MD0001, e.OptionId,
            opts.GetValueOrDefault(e.OptionId)?.Name ?? RID.MO0001,
            e.Lines.Select(l => new ModifierEffectLineDto(l.ItemId, items.GetValueOrDefault(l.ItemId)?.Name ?? RID.IV0001,
                items.GetValueOrDefault(l.ItemId)?.IsActive == false, l.Quantity)).ToList())).ToList();
    }

    /// <summary>
    /// <b>Tam değiştirme</b> (upsert): o opsiyonun etki satırları verilenin aynısı olur — verilmeyenler silinir.
    /// </summary>
    public async Task<IReadOnlyList<ModifierStockEffectDto>> SetModifierEffectsAsync(
        Guid modifierId, ModifierStockEffectsRequest r, CancellationToken ct)
    {
        var modifier = await db.Modifiers.FirstOrDefaultAsync(m => m.Id == modifierId, ct) ?? throw NotFound(RID.IV0001);
        var option = await db.ModifierOptions.FirstOrDefaultAsync(o => o.Id == r.OptionId, ct) ?? throw NotFound(RID.IV0001);
        // The option has to belong to the modifier given in the route. Otherwise an effect would
        // be stored under the wrong pair.
        if (option.ModifierId != modifier.Id)
            throw Domain(RID.IV0011, $"\"{r.OptionId}\" opsiyonu \"{modifier.Name}\" modifier'ına ait değil.");
        // A repeated item id in the request is rejected before any lookup. Each item may appear in
        // a combination only once.
        if (r.Lines.Select(l => l.ItemId).Distinct().Count() != r.Lines.Count)
            throw Domain(RID.IV0012, "Aynı stok kalemi bir kombinasyonda yalnız bir kez yer alabilir.");
        await EnsureItemsAsync([.. r.Lines.Select(l => l.ItemId)], ct);

        var effect = await db.ModifierStockEffects.Include(e => e.Lines)
            .FirstOrDefaultAsync(e => e.ModifierId == modifierId && e.OptionId == option.Id, ct);
        if (effect is null)
        {
            effect = new ModifierStockEffect(modifierId, option.Id);
            db.ModifierStockEffects.Add(effect);
        }
        // Replace makes the stored lines match the request exactly. An empty list leaves the
        // combination with no lines.
        effect.Replace(r.Lines.Select(l => (l.ItemId, l.Quantity)));
        await db.SaveChangesAsync(ct);
        // The result is read back through the list method so that it carries the resolved names.
        return (await ListModifierEffectsAsync(modifierId, ct)).FirstOrDefault(e => e.OptionId == option.Id)
            ?? throw NotFound(RID.IV0001);
    }

    // ─── Belgeler ────────────────────────────────────────────────────

    public async Task<StockDocumentDto> PurchaseAsync(PurchaseRequest r, CancellationToken ct)
    {
        // The supplier is resolved before booking, so an invalid supplier fails before any
        // document number or context is used.
        var (supplierId, supplierName) = await ResolveSupplierAsync(r.SupplierId, r.SupplierName, ct);
        return await BookForwardAsync(StockDocumentType.Purchase, r.WarehouseId, RequiredStockOps.DocumentCreate, r.Lines, d =>
        {
            d.SetSupplier(supplierId, supplierName, r.InvoiceNo, r.InvoiceDate);
            d.SetNote(r.Note);
        }, ct);
    }

    public Task<StockDocumentDto> OpeningAsync(OpeningStockRequest r, CancellationToken ct) =>
        BookForwardAsync(StockDocumentType.Opening, r.WarehouseId, RequiredStockOps.OpeningStockSet, r.Lines, d =>
        {
            d.SetNote(r.Note);
        }, ct);

    public async Task<StockDocumentDto> TransferAsync(TransferRequest r, CancellationToken ct)
    {
        // Only the target warehouse is checked here. The source warehouse goes through the common
        // booking path.
        await EnsureWarehouseAsync(r.ToWarehouseId, ct);
        return await BookForwardAsync(StockDocumentType.Transfer, r.FromWarehouseId, RequiredStockOps.Transfer, r.Lines, d =>
        {
            d.SetTransferTarget(r.ToWarehouseId);
            d.SetNote(r.Note);
        }, ct);
    }

    public Task<StockDocumentDto> WasteAsync(WasteRequest r, CancellationToken ct) =>
        BookForwardAsync(StockDocumentType.Waste, r.WarehouseId, RequiredStockOps.Waste, r.Lines,
            d => d.SetWaste(r.WasteReason, r.Note, r.PersonnelNote), ct);

    public async Task<StockDocumentDto> SupplierReturnAsync(SupplierReturnRequest r, CancellationToken ct)
    {
        var (supplierId, supplierName) = await ResolveSupplierAsync(r.SupplierId, r.SupplierName, ct);
        return await BookForwardAsync(StockDocumentType.SupplierReturn, r.WarehouseId, RequiredStockOps.ReturnSupplier, r.Lines, d =>
        {
            d.SetSupplier(supplierId, supplierName, r.InvoiceNo, null);
            d.SetNote(r.Note);
        }, ct);
    }

    /// <summary>Merkez ↔ şube devri — giden ya da gelen şube belgesi.</summary>
    public async Task<StockDocumentDto> BranchTransferAsync(BranchTransferRequest r, bool outbound, CancellationToken ct)
    {
        var type = outbound ? StockDocumentType.BranchOutbound : StockDocumentType.BranchInbound;
        var op = outbound ? RequiredStockOps.BranchSupply : RequiredStockOps.BranchConsume;
        return await BookForwardAsync(type, r.WarehouseId, op, r.Lines, d =>
        {
            // The branch code is stored trimmed and upper-cased, so " ist01 " and "IST01" are
            // recorded as the same counterparty.
            d.SetBranchCounterparty(r.BranchCode.Trim().ToUpperInvariant(), r.ExternalReference);
            d.SetNote(r.Note);
        }, ct);
    }

    // Tersine çevirme onay izni gerektirir.
    public async Task<StockDocumentDto> ReverseAsync(Guid id, ReverseDocumentRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.DocumentReverse, true, ct);
        var source = await LoadDocumentAsync(id, ct);
        // Line warnings are only checked for documents tied to a warehouse.
        if (source.WarehouseId != null)
        {
            var warnings = await source.LineWarningsAsync(db, ct);
            // The message lists at most five item codes, while the count covers every warning.
            if (warnings.Count > 0) throw Domain(RID.IV0029, $"Bu belgenin kalemlerinin {warnings.Count} adedi artık bu depoya bağlı değil ({System.String.Join(", ", warnings.Take(5).Select(w => w.ItemCode))}) — tersine çevrilemez.");
        }
        // When the request carries no Attempt, a fresh version-7 Guid is used, so each such call
        // counts as a separate reversal attempt.
        return await BookAsync(ct => source.CreateReversalAsync(r.Attempt ?? System.Guid.CreateVersion7(), ctx, db, ct), ct);
    }

    public async Task<PagedResult<StockDocumentSummaryDto>> ListDocumentsAsync(
        Galvotec.Pos.Contracts.Inventory.StockDocumentType? type, Galvotec.Pos.Contracts.Inventory.StockDocumentStatus? status,
        DateOnly? from, DateOnly? to, Guid? supplierId, int? page, int? pageSize, CancellationToken ct)
    {
        var query = db.StockDocuments.AsNoTracking().Include(d => d.Lines).AsQueryable();
        if (type is not null)
        {
            // This cast from the contract enum to the core enum relies on both enums having the
            // same numeric values.
            var docType = (StockDocumentType)type.Value;
            query = query.Where(d => d.Type == docType);
        }
        if (status is not null) query = query.Where(d => d.Status == status);
        if (from is not null) query = query.Where(d => d.DocumentDate >= from);
        if (to is not null) query = query.Where(d => d.DocumentDate <= to);
        if (supplierId is not null) query = query.Where(d => d.SupplierId == supplierId);

        var take = Math.Clamp(pageSize ?? 50, 1, 200);
        var skip = Math.Max(0, ((page ?? 1) < 1 ? 1 : page ?? 1) - 1) * take;
        var total = await query.CountAsync(ct);
        // Count runs on the filtered query before paging, so total covers every match. Newest
        // document numbers come first.
        var page_ = await query.OrderByDescending(d => d.DocumentNumber).Skip(skip).Take(take).ToListAsync(ct);
        // All warehouses are read once to resolve names. A document without a warehouse gets a
        // null name.
        var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        return new PagedResult<StockDocumentSummaryDto>(
            page_.Select(d => Summary(d, d.WarehouseId is { } wid ? warehouses.GetValueOrDefault(wid) : null)).ToList(),
            total, take, skip);
    }

    public async Task<StockDocumentDto> GetDocumentAsync(Guid id, CancellationToken ct)
    {
        var doc = await db.StockDocuments.AsNoTracking().Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw NotFound(RID.IV0001);
        return await ToDtoAsync(doc, ct);
    }

    /// <summary>İleri yönlü belge akışının ortak çekirdeği (alış, açılış, transfer, fire, iade, şube devri).</summary>
    private async Task<StockDocumentDto> BookForwardAsync(StockDocumentType type, Guid warehouseId, string operation,
        IReadOnlyList<StockDocumentLineRequest> lines, Action<StockDocument> configure, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(operation, true, ct);
        var created = await CreateForwardAsync(type, warehouseId, lines, configure, ctx, ct);
        // The created document is booked with the same context that authorised the operation.
        return await BookAsync(ct => created.BookAsync(db, ctx!, ct), ct);
    }

    /// <summary>Kalem maliyet düzeltmesi — düzeltme kaydıyla birlikte.</summary>
    public async Task<StockItemDto> CorrectItemCostAsync(Guid id, StockItemCostRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.CostSet, true, ct);
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct) ?? throw NotFound(RID.IV0001);
        item.CorrectCost(r.Cost);
        // The correction row stores the user, the source, and the old and new cost as given in the
        // request.
        db.StockCostCorrections.Add(new StockCostCorrection(item.Id, ctx.UserId, r.Source, r.OldCost, r.Cost, r.Reason));
        await db.SaveChangesAsync(ct);
        return Dto(item, SaleName(await SaleNamesAsync([item], ct), item));
    }

    // ─── Sayım ───────────────────────────────────────────────────────

    /// <summary>Sayım belgesi başlatır: satırlar işlenir, belge eklenip kaydedilir.</summary>
    public async Task<StockDocumentDto> StartCountAsync(StartCountRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        // Starting a count requires the stock-count permission in addition to the operation
        // context.
        ctx.Require(Permission.StockCount);
        await EnsureWarehouseAsync(r.WarehouseId, ct);
        // The document number is taken before the document is built, because the constructor needs
        // it.
        var number = await NextNumberAsync(StockDocumentType.StockCount, ct);
        // The count is dated by business date rather than the wall clock.
        var opDate = await clock.GetBusinessDateAsync(db, ct);
        var doc = new StockDocument(StockDocumentType.StockCount, number, opDate, r.WarehouseId, ctx);
        doc.SetNote(r.Note);
        // A new count has nothing to remove, so the removal list is empty.
        await ApplyCountAsync(doc, r.Lines, [], ctx, ct);
        db.StockDocuments.Add(doc);
        // The document is added before SaveDocumentAsync, so the save includes it together with
        // its lines.
        await SaveDocumentAsync(doc, ct);
        // The result is reloaded with no tracking so that it matches GetDocumentAsync output.
        return await GetDocumentAsync(doc.Id, ct);
    }

    /// <summary>Bekleyen sayıma satır ekler, günceller ya da siler.</summary>
    public async Task<StockDocumentDto> SetCountLinesAsync(Guid id, CountLinesRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        // Editing count lines needs the same permission as starting a count.
        ctx.Require(Permission.StockCount);
        var doc = await LoadDocumentAsync(id, ct);
        await ApplyCountAsync(doc, r.Lines, r.RemoveItemIds, ctx, ct);
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(id, ct);
    }

    /// <summary>Bekleyen sayımı onaylar (düzeltme hareketleri üretilir).</summary>
    public async Task<StockDocumentDto> ApproveCountAsync(Guid id, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        var doc = await LoadDocumentAsync(id, ct);
        // Approval produces the adjustment movements. They are persisted only by the save that
        // follows.
        await doc.ApproveCountAsync(ctx, db, ct);
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(id, ct);
    }

    /// <summary>Bekleyen sayımı iptal eder.</summary>
    public async Task<StockDocumentDto> CancelCountAsync(Guid id, CancelCountRequest r, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(RequiredStockOps.StockCountStart, false, ct);
        var doc = await LoadDocumentAsync(id, ct);
        // The cancellation reason and the context are passed to the document. Nothing is stored
        // until the save.
        doc.CancelCount(r.Reason, ctx);
        await db.SaveChangesAsync(ct);
        return await GetDocumentAsync(id, ct);
    }

    private async Task<StockDocument> LoadDocumentAsync(Guid id, CancellationToken ct)
    {
        // Lines are loaded with tracking, because the callers change the document and save it.
        var doc = await db.StockDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id, ct);
        return doc ?? throw NotFound(RID.IV0001);
    }
}
