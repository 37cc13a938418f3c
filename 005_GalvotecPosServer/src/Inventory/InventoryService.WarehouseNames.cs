using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    /// <summary>Depo Id → ad eşlemesi — rapor/sayım ekranlarında ad göstermek için.</summary>
    public async Task<Dictionary<Guid, string>> GetWarehouseNamesAsync(CancellationToken ct = default)
        => await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, w => w.Name, ct);
}
