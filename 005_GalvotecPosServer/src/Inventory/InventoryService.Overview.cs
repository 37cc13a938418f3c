using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Pregled zalihe: lista, kategorije za adminski filter, dnevnik kretanja, sastavnice i modifier efekti.
/// </summary>
public sealed partial class InventoryService
{
    /// <summary>
    /// Lista artikala zalihe sa stranicenjem, filterom po grupi, pretragom i stanjem na lageru.
    /// </summary>
    public async Task<PagedResult<StockItemDto>> GetStockItemsAsync(
        string? search, string? group, bool? includeInactive, int? page, int? pageSize, CancellationToken ct)
    {
        var (p, ps) = Paging.Normalize(page, pageSize);
        IQueryable<StockItem> query = db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .AsQueryable();
        // A null includeInactive counts as false, so only active items are listed.
        if (!(includeInactive ?? false))
            query = query.Where(i => i.IsActive);
        if (!string.IsNullOrWhiteSpace(group))
            query = query.Where(i => i.Group == group.Trim());
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // The search matches part of the name, but code and barcode only on an exact match.
            query = query.Where(i => i.Name.Contains(s) || i.Code == s || i.Barcode == s);
        }

        // Count runs on the filtered query before ordering and paging, so the total covers every
        // match and not just this page.
        var total = await query.CountAsync(ct);
        // Ordering by group then name gives the pages a repeatable order. Items with equal group
        // and name may still swap places between pages.
        var list = await query
            .OrderBy(i => i.Group)
            .ThenBy(i => i.Name)
            .Skip((p - 1) * ps)
            .Take(ps)
            .ToListAsync(ct);
        // On-hand totals are fetched only for the ids on this page. Items with no entry get the
        // default value from GetValueOrDefault.
        var onHand = await OnHandTotalsAsync(list.Select(i => i.Id).ToList(), ct);
        var names = await SaleNamesAsync(list, ct);

        return new PagedResult<StockItemDto>(
            list.Select(i => i.ToDto(onHand.GetValueOrDefault(i.Id), SaleName(names, i))).ToList(),
            p, ps, total);
    }

    /// <summary>
    /// Modifier -> lager efekti (potpuna lista, paginski ide na stranu klijenta).
    /// </summary>
    public async Task<IReadOnlyList<ModifierStockEffectDto>> ListModifierEffectsAsync(Guid? modifierId, CancellationToken ct)
    {
        IQueryable<ModifierStockEffect> query = db.ModifierStockEffects.AsNoTracking().AsQueryable();
        if (modifierId.HasValue)
            query = query.Where(e => e.ModifierId == modifierId!.Value);

        var list = await query.ToListAsync(ct);
        // Names and stock items are each loaded in one query by their distinct ids, so there is no
        // query per effect.
        var modifierIds = list.Select(e => e.ModifierId).Distinct().ToList();
        var modifiers = await db.Modifiers.AsNoTracking()
            .Where(m => modifierIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id, m => m.Name, ct);
        var itemIds = list.Select(e => e.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Effects whose modifier or stock item is not found show "?", and a missing item falls
        // back to the effect's own unit symbol. Those with no modifier name sort first, under an empty
        // string.
        return list
            .OrderBy(e => modifiers.GetValueOrDefault(e.ModifierId, ""))
            .Select(e => e.ToDto(
                modifiers.GetValueOrDefault(e.ModifierId, "?"),
                items.TryGetValue(e.StockItemId, out var it) ? it.Name : "?",
                InventoryMapping.UnitLabel(items.GetValueOrDefault(e.StockItemId), e.Unit, e.ConversionId)))
            .ToList();
    }

    /// <summary>
    /// Sastavnice (recepture). Filter po gotovom proizvodu opciono.
    /// </summary>
    public async Task<IReadOnlyList<RecipeDto>> GetRecipesAsync(Guid? productId, CancellationToken ct)
    {
        IQueryable<Recipe> query = db.Recipes.AsNoTracking().Include(r => r.Lines);
        if (productId.HasValue)
            query = query.Where(r => r.ProductId == productId!.Value);

        var list = await query.ToListAsync(ct);
        return await GetRecipesAsync(list, ct);
    }
}
