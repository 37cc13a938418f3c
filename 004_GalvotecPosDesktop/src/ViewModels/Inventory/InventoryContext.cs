using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

/// <summary>Gemeinsamer Zustand aller Lager-Abschnitte einer Seite.</summary>
public sealed record InventoryContext(
    PageContext Ctx,
    Func<Func<CancellationToken, Task>, Task<bool>> Run,
    StockCatalog Catalog,
    Func<StockAccess> Access,
    IMenuService Menu);
