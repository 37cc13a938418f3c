/*
 * Read-only lookups for warehouses, suppliers and recipes, all queried without change tracking;
 * warehouses and suppliers are mapped to DTOs after loading, while loaded recipes are passed on to
 * GetRecipesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data.Inventory;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    public async Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(bool? includeInactive, CancellationToken ct)
    {
        // A null or false includeInactive keeps only active warehouses; only true also returns
        // inactive ones.
        var q = db.Warehouses.AsNoTracking().Where(w => includeInactive == true || w.IsActive);
        var items = await q.OrderBy(w => w.SortOrder).ThenBy(w => w.Name).ToListAsync(ct);
        return items.Select(w => w.ToDto()).ToList();
    }

    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool? includeInactive, string? search, CancellationToken ct)
    {
        var q = db.Suppliers.AsNoTracking()
            .Where(s => includeInactive == true || s.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed search text matches names as a substring but tax numbers only exactly.
            q = q.Where(s =>
                s.Name.Contains(search.Trim()) ||
                s.TaxNumber == search.Trim());
        }

        // Results are capped at the first 500 suppliers by name.
        var items = await q.OrderBy(s => s.Name).Take(500).ToListAsync(ct);
        return items.Select(s => s.ToDto()).ToList();
    }

    public async Task<IReadOnlyList<RecipeDto>> ListRecipesAsync(Guid? productId, CancellationToken ct)
    {
        var q = db.Recipes.AsNoTracking()
            .Include(r => r.Lines);

        // Without a productId, every recipe is loaded with its lines.
        var items = productId is { } pid
            ? await q.Where(r => r.ProductId == pid).ToListAsync(ct)
            : await q.ToListAsync(ct);

        return await GetRecipesAsync(items, ct);
    }

    /// <summary>
    /// Checks StockManage for the named operation through a newly created context.
    /// </summary>
    private async Task RequireManage(string operation, CancellationToken ct)
    {
        var ctx = await contexts.CreateAsync(operation, false, ct);
        ctx.Require(Permission.StockManage);
    }
}
