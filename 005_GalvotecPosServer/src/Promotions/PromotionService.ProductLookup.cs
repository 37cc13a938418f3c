/*
 * Loads every product and category id with its name into an in-memory map and returns a lookup
 * function over that snapshot, which gives "-" for unknown ids.
 */
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Promotions;

public sealed partial class PromotionService
{
    public async Task<Func<System.Guid, string>> CreateProductLookupAsync(System.Threading.CancellationToken ct)
    {
        var map = new Dictionary<System.Guid, string>(
            (await db.Products.AsNoTracking()
                .Select(x => new
                {
                    x.Id,
                    x.Name
                })
                .ToListAsync(ct))
            .ToDictionary(x => x.Id, x => x.Name));

        foreach (var category in await db.Categories.AsNoTracking()
        .Select(x => new { x.Id, x.Name })
        .ToListAsync(ct))
        {
            // TryAdd keeps the product name when a category has the same id.
            map.TryAdd(category.Id, category.Name);
        }

        // The closure holds the map, so database changes made after this call are not seen.
        return id => map.TryGetValue(id, out var name) ? name : "-";
    }
}
