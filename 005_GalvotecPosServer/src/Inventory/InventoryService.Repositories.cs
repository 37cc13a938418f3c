/*
 * Private helpers for the inventory service. They number stock documents, rebuild the lines of a
 * count document as differences against warehouse stock, check and resolve suppliers, map supplier
 * ids to names, and check that a warehouse exists. They share the injected repositories and the
 * clock, and hold no state of their own. Domain rule failures are raised as DomainException with a
 * user-facing message.
 */
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Skladišni modul: definicije artikala (merna jedinica, prosječna nabavna,
/// stanje po magacinima), od dana jedan šifarnici dobavljača i magacina, recepti
/// za kuhinjski odbitak (proizvod → magacinske stavke, skaliranje po porciji) i
/// izračun troška (utrošak × prosječna nabavna cijena). Mapiranje u DTO-ove i
/// procesom prosleđivani <see cref="OpContext"/> na repozitorijumima, kao u
/// ostalim modulima.
/// </summary>
public sealed partial class InventoryService
{
    // ---- dokumenti ----------------------------------------------------------

    private async Task<int> NextDocumentNumberAsync(Galvotec.Pos.Core.Inventory.StockDocumentType type, CancellationToken ct)
    {
        // The prefix is the type code, then today's date as yyyyMMdd, each followed by a dash,
        // giving for example "KUF-yyyyMMdd-". Any type not listed falls back to PRIJEMNICA.
        string prefix = (type switch
        {
            Galvotec.Pos.Core.Inventory.StockDocumentType.KIF => "KIF",
            Galvotec.Pos.Core.Inventory.StockDocumentType.KUF => "KUF",
            Galvotec.Pos.Core.Inventory.StockDocumentType.MKIF => "MKIF",
            Galvotec.Pos.Core.Inventory.StockDocumentType.MKUF => "MKUF",
            Galvotec.Pos.Core.Inventory.StockDocumentType.RKIF => "RKIF",
            _ => "PRIJEMNICA",
        }) + "-" + DateOnly.FromDateTime(_clock.Now).ToString("yyyyMMdd") + "-";
        // The number is the count of documents already carrying that prefix, plus one. It restarts
        // at 1 for each type on each new day: four KUF documents today means the next one gets 5.
        int count = await _documents.CountWithPrefixAsync(prefix, ct);
        return count + 1;
    }

    private async Task ClearLinesAsync(StockDocument doc, CancellationToken ct)
    {
        await _documents.ClearLinesAsync(doc, ct);
    }

    private async Task ApplyCountLinesAsync(StockDocument doc, IReadOnlyList<Galvotec.Pos.Contracts.Inventory.CountLineRequest> lines, IReadOnlyList<Guid> remove, OpContext ctx, CancellationToken ct)
    {
        // Counted and removed ids are merged into one set, so all stock items load in a single
        // repository call and duplicate ids collapse.
        HashSet<Guid> ids = lines.Select<Galvotec.Pos.Contracts.Inventory.CountLineRequest, Guid>(x => x.StockItemId).Union(remove).ToHashSet();
        Dictionary<Guid, StockItem> items = (await _stockItems.GetByIdsAsync(ids, ctx, ct)).ToDictionary(x => x.Id);
        // Items are loaded before the old lines are cleared. Each call then rebuilds the
        // document's lines entirely from the given requests.
        await ClearLinesAsync(doc, ct);
        foreach (Galvotec.Pos.Contracts.Inventory.CountLineRequest l in lines)
        {
            // A requested id with no matching stock item is skipped silently, so it adds no line.
            if (!items.TryGetValue(l.StockItemId, out var item))
            {
                continue;
            }
            if (l.Counted < 0m)
            {
                throw new global::Galvotec.Pos.Core.Common.DomainException("Prebrojana količina ne može biti negativna.");
            }
            // The price comes from the request override if one is given, otherwise the item's last
            // cost, otherwise its average cost.
            decimal price = (l.PriceOverride.HasValue ? l.PriceOverride.Value : ((!item.LastCost.HasValue) ? item.AverageCost : item.LastCost.Value));
            // The line stores a difference, not the count: counted 7 with 10 on hand in this
            // document's warehouse gives -3, so applying the document brings stock to the counted figure.
            doc.AddLine(item, l.Counted - item.StockOnHandInWarehouse(doc.WarehouseId), price, l.Note);
        }
        // Items listed for removal get a line that zeroes their stock in this warehouse. For
        // example, 4 on hand gives -4, noted as "nije prebrojano".
        foreach (Guid id in remove)
        {
            if (!items.TryGetValue(id, out var uncounted))
            {
                continue;
            }
            decimal onHand = uncounted.StockOnHandInWarehouse(doc.WarehouseId);
            doc.AddLine(uncounted, 0m - onHand, uncounted.LastCost ?? uncounted.AverageCost, "nije prebrojano");
        }
    }

    // ---- dobavljači -------------------------------------------------------

    private async Task EnsureSupplierNameFreeAsync(string name, CancellationToken ct)
    {
        // A blank or whitespace-only name is rejected before the repository is asked whether the
        // name is taken.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new global::Galvotec.Pos.Core.Common.DomainException("Naziv dobavljača je obavezan.");
        }
        if (await _suppliers.ExistsByNameAsync(name, ct))
        {
            throw new global::Galvotec.Pos.Core.Common.DomainException("Dobavljač već postoji.");
        }
    }

    /// <summary>
    /// An id takes precedence over the name. The name is trimmed, and an empty name returns no
    /// supplier rather than an error. An unknown id or unknown name throws.
    /// </summary>
    private async Task<(Guid? Id, string Name)> ResolveSupplierAsync(Guid? id, string? name, CancellationToken ct)
    {
        if (id.HasValue)
        {
            Supplier supplier = await _suppliers.FindAsync(id.Value, ct) ?? throw new global::Galvotec.Pos.Core.Common.DomainException("Nepoznat dobavljač.");
            return (supplier.Id, supplier.Name);
        }
        string text = name?.Trim() ?? "";
        if (text.Length == 0)
        {
            return (Id: null, Name: "");
        }
        Supplier supplier2 = await _suppliers.FindByNameAsync(text, ct) ?? throw new global::Galvotec.Pos.Core.Common.DomainException("Nepoznat dobavljač.");
        return (supplier2.Id, supplier2.Name);
    }

    private async Task<Dictionary<Guid, string>> SupplierNamesAsync(CancellationToken ct)
    {
        // Inactive suppliers are included, so their ids still map to names.
        return (await _suppliers.ListAsync(includeInactive: true, null, ct)).ToDictionary(s => s.Id, s => s.Name);
    }

    // ---- magacini ---------------------------------------------------------

    private async Task EnsureWarehouseAsync(Guid? id, CancellationToken ct)
    {
        // A missing warehouse id is accepted. Only an id that is given must exist.
        if (!id.HasValue)
        {
            return;
        }
        if (await _warehouses.FindAsync(id.Value, ct) == null)
        {
            throw new global::Galvotec.Pos.Core.Common.DomainException("Nepoznat magacin.");
        }
    }
}
