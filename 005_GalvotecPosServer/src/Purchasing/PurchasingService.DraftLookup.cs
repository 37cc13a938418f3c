/*
 * Loads one purchase draft with its lines, computes the next draft number, and fetches stock items
 * with their conversions keyed by id.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Inventory.Forecast;
using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Galvotec.Pos.Server.Purchasing;

public sealed partial class PurchasingService
{
    public async Task<PurchaseDraft> DraftGetAsync(Guid id, CancellationToken ct)
    {
        var d = await db.Set<PurchaseDraft>()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing draft raises NotFoundException, so callers never receive null.
        return d ?? throw new NotFoundException("Не найдено", id);
    }

    private async Task<int> NextNoAsync(CancellationToken ct)
    {
        var q = await db.Set<PurchaseDraft>()
            .MaxAsync(a => (int?)a.No, ct);
        return q.GetValueOrDefault() + 1;
    }

    private async Task<Dictionary<Guid, StockItem>> ItemsByIdAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // Ids with no matching stock item are simply absent from the returned dictionary.
        return await db.StockItems.AsNoTracking()
            .Include(i => i.Conversions)
            .Where(x => list.Contains(x.Id))
            .ToDictionaryAsync(i => i.Id, ct);
    }
}
