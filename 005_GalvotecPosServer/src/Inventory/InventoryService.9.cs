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
        // Inactive warehouses are included only when includeInactive is true; null behaves like
        // false.
        var q = _db.Warehouses.AsNoTracking().Where(w => includeInactive == true || w.IsActive);
        var items = await q.OrderBy(w => w.SortOrder).ThenBy(w => w.Name).ToListAsync(ct);
        return items.Select(w => w.ToDto()).ToList();
    }

    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool? includeInactive, string? search, CancellationToken ct)
    {
        var q = _db.Suppliers.AsNoTracking()
            .Where(s => includeInactive == true || s.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Name matches on a substring, while the tax number must equal the trimmed search text
            // exactly.
            q = q.Where(s =>
                s.Name.Contains(search.Trim()) ||
                s.TaxNumber == search.Trim());
        }

        // The supplier list is capped at 500 rows after ordering by name, so a broad search may
        // return a truncated list.
        var items = await q.OrderBy(s => s.Name).Take(500).ToListAsync(ct);
        return items.Select(s => s.ToDto()).ToList();
    }

    public async Task<IReadOnlyList<RecipeDto>> GetProductRecipeAsync(Guid? productId, CancellationToken ct)
    {
        var q = _db.Recipes.AsNoTracking()
            .Include(r => r.Lines);

        var items = productId is { } pid
            ? await q.Where(r => r.ProductId == pid).ToListAsync(ct)
            : await q.ToListAsync(ct);

        return await ToRecipeDtosAsync(items, ct);
    }

    private async Task RequireManage(string operation, CancellationToken ct)
    {
        var ctx = await _opContextFactory.CreateAsync(operation, requireLogin: false, ct);
        ctx.Require(Permission.StockDocumentManage);
    }

    private async Task<StockDocument> GetProtocol(Guid id, CancellationToken ct)
    {
        // Loaded with tracking, unlike the list queries, so the returned document can be changed
        // and saved.
        var doc = await _db.StockDocuments
            .Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id, ct);
        // A document that exists but is not a disposal protocol is reported as not found, so
        // callers cannot tell it apart from a missing id.
        if (doc is null || doc.Type != StockDocumentType.DisposalProtocol) throw new NotFoundException(nameof(StockDocument), id);
        return doc;
    }
}
