using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Common.Output;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Queries;
using Galvotec.Pos.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
namespace Galvotec.Pos.Server.Inventory;
public sealed partial class InventoryService
{
    public async Task RequireActiveWarehouseAsync(Guid? id, CancellationToken ct)
    {
        // No warehouse chosen means there is nothing to check.
        if (id is null)
            return;
        // One query covers both a missing warehouse and an inactive one, so both raise the same
        // exception.
        if (!await _data.Warehouses.AnyAsync(w => w.Id == id && w.IsActive, ct))
            throw new DomainException(InventoryMessages.WarehouseInUse);
    }
    public async Task<StockDocumentDto> GetStockDocumentAsync(Guid id, CancellationToken ct)
    {
        var document = await _data.StockDocuments.AsNoTracking()
            .Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotFoundException(KindHuman.StockDocument, id);
        // Distinct keeps the Contains list short when several lines use the same item.
        var itemIds = document.Lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await _data.StockItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var warehouseNames = await LoadWarehouseNamesAsync(ct);
        return InventoryMapping.ToDto(document, warehouseNames, items);
    }
    public async Task<StockItemDto> GetStockItemAsync(Guid id, CancellationToken ct)
    {
        var item = await _data.StockItems.AsNoTracking().Include(x => x.Conversions)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ??
            throw new NotFoundException(KindHuman.StockItem, id);
        var stock = await OnHandTotalsAsync([id], ct);
        var current = item;
        // An item with no on-hand total gets the default, zero.
        var currentStock = stock.GetValueOrDefault(id);
        var units = await LoadUnitNamesAsync([item], ct);
        return InventoryMapping.ToDto(current, currentStock, UnitNamesFor(units, item));
    }
    public async Task<RecipeDto> GetRecipeAsync(Guid id, CancellationToken ct)
    {
        var recipe = await _data.Recipes.AsNoTracking()
            .Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct) ??
            throw new NotFoundException(KindHuman.Recipe, id);
        var items = new[] { recipe };
        // The batch mapper is reused with a one-element array, and its result is read at index 0.
        var dtos = await this.MapRecipesAsync(items, ct);
        return dtos[0];
    }
    private async Task<Dictionary<Guid, string>> LoadUnitNamesAsync(IReadOnlyCollection<Galvotec.Pos.Core.Inventory.StockItem>items, CancellationToken ct)
    {
        // Items without a unit are skipped, and Distinct keeps the ToDictionary below from hitting
        // a duplicate key when items share a unit.
        var unitRefs = items
            .Select(x => x.UnitId)
            .Where(x => x != null).Select(x => x!.Value).Distinct().ToList();
        // With no unit ids, the database query is skipped.
        var CodeBooks = unitRefs.Count == 0 ? new Dictionary<Guid, Galvotec.Pos.Core.Masterdata.CodeBook>()
            : await _data.CodeBooks.AsNoTracking()
            .Where(x => unitRefs.Contains((Guid)x.Id)).ToDictionaryAsync(x => (Guid)x.Id, ct);
        // A unit id with no matching code book row still gets an entry, with an empty name, so
        // every referenced unit has a key.
        return unitRefs.ToDictionary(x => x, x => CodeBooks.TryGetValue(x, out var CodeBook)
            ? CodeBook.Name : string.Empty);
    }
    /// <summary>
    /// The result holds at most one entry, the item's own unit, or is empty when the item has no
    /// unit.
    /// </summary>
    private static Dictionary<Guid, string> UnitNamesFor(IReadOnlyDictionary<Guid, string> CodeBooks,
            StockItem item) => item.UnitId is null
            ? new Dictionary<Guid, string>()
            : new Dictionary<Guid, string>(CodeBooks
            .Where(x => x.Key == item.UnitId));
}
