/*
 * Creates or updates warehouses and replaces the set of stock effects attached to a modifier. Each
 * operation first passes RequireManage with an action name, then stages its changes and commits
 * them with one SaveChangesAsync. When a warehouse is saved as default, the default flag is taken
 * off the others. Modifier effects are checked against their stock items and conversions before
 * the old rows are swapped for the new ones.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using CoreStockItem = Galvotec.Pos.Core.Inventory.StockItem;
using CoreWarehouse = Galvotec.Pos.Core.Inventory.Warehouse;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    public async Task<WarehouseDto> SaveWarehouseAsync(
        Guid? id, WarehouseRequest r, CancellationToken ct = default)
    {
        // The action name passed to the permission check depends on whether an id was given.
        await RequireManage(id is null ? "CreateWarehouse" : "UpdateWarehouse", ct);

        CoreWarehouse wh;
        if (id is null)
        {
            // The constructor gets false for default and no active flag, so Update then applies
            // r.IsActive.
            wh = new CoreWarehouse(
                r.Name, (Galvotec.Pos.Core.Inventory.WarehouseKind)r.Kind, r.KitchenStation, false, r.SortOrder);
            wh.Update(r.Name, (Galvotec.Pos.Core.Inventory.WarehouseKind)r.Kind, r.KitchenStation, r.SortOrder, r.IsActive);
            db.Warehouses.Add(wh);
        }
        else
        {
            wh = await db.Warehouses.FirstOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotFoundException("Warehouse", id);
            wh.Update(r.Name, (Galvotec.Pos.Core.Inventory.WarehouseKind)r.Kind, r.KitchenStation, r.SortOrder, r.IsActive);
        }

        // The flag is only ever set here, never cleared, so IsDefault false on a current default
        // leaves it default.
        if (r.IsDefault && !wh.IsDefault)
        {
            // jeden default na bazie — zdejmij z pozostałych
            var others = await db.Warehouses.Where(x => x.IsDefault).ToListAsync(ct);
            foreach (var o in others) o.SetDefault(false);
            wh.SetDefault(true);
        }

        await db.SaveChangesAsync(ct);
        return wh.ToDto();
    }

    // --- efekty magazynowe modyfikatorów -------------------------------
    public async Task<IReadOnlyList<ModifierStockEffectDto>>
        SetModifierEffectsAsync(
            Guid modifierId, ModifierStockEffectsRequest r,
            CancellationToken ct = default)
    {
        await RequireManage("ReplaceModifierEffects", ct);

        if (!await db.Modifiers.AnyAsync(x => x.Id == modifierId, ct))
            throw new NotFoundException("Modifier", modifierId);

        // Distinct loads each item once even if several effects name it.
        var itemIds = r.Effects.Select(e => e.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var toSave = new List<ModifierStockEffect>();
        foreach (var e in r.Effects)
        {
            var item = items.GetValueOrDefault(e.StockItemId)
                       ?? throw new NotFoundException("StockItem", e.StockItemId);
            // The converted value is unused; only whether the call throws matters.
            item.ToStockQuantity(e.Quantity, e.Unit.ToCore(), e.ConversionId);
            toSave.Add(new ModifierStockEffect(
                modifierId, e.StockItemId, e.Quantity, e.Unit.ToCore(), e.ConversionId));
        }

        // Existing rows are removed and the new ones added in the same save, so an empty Effects
        // list clears every effect.
        var existing = await db.ModifierStockEffects
            .Where(x => x.ModifierId == modifierId).ToListAsync(ct);
        db.ModifierStockEffects.RemoveRange(existing);
        db.ModifierStockEffects.AddRange(toSave);

        await db.SaveChangesAsync(ct);
        // The result is read back from the database, not built from toSave.
        return await ListModifierEffectsAsync(modifierId, ct);
    }
}
