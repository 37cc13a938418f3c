/*
 * Read-only inventory queries over the stock movement ledger. One returns a filtered, paged
 * movement history and fills each row with its item, warehouse name and formatted document number.
 * The other walks the movement hash chain in sequence order to check its integrity. All database
 * reads are no-tracking.
 */
namespace Galvotec.Pos.Server.Inventory;

using System.Text.Json;

using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Core.Orders;
using Galvotec.Pos.Data;
using Galvotec.Pos.Contracts.Inventory;

using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting;

using Microsoft.EntityFrameworkCore;

using i18n = Strings;
using mnu = Galvotec.Pos.Core.Menu;
using StockDocumentType = Galvotec.Pos.Core.Inventory.StockDocumentType;
using StockMovementType = Galvotec.Pos.Core.Inventory.StockMovementType;

public sealed partial class InventoryQueries(PosDbContext db, BusinessClock clock, TimeProvider time)
{
    /// <summary>Hareket sorguları en fazla bu kadar geniş aralıktadır.</summary>
    public const int MaxRangeDays = 93;


    public async Task<PagedResult<StockMovementDto>> MovementsAsync(Guid? itemId, Guid? warehouseId, Galvotec.Pos.Contracts.Inventory.StockMovementType? type, DateOnly? from, DateOnly? to, Guid? documentId, Guid? orderId, int? page, int? pageSize, CancellationToken ct)
    {
        // An end date without a start date is rejected rather than treated as an open start.
        if (from is null && to is not null)
        {
            throw new ArgumentException(i18n.ParameterRequired("from"));
        }
        // The range is measured in whole days, so from Jan 1 to Apr 3 (92 days) passes, while a
        // 94-day span throws.
        if (from is not null && to is { } end && end.DayNumber - from.Value.DayNumber > MaxRangeDays)
        {
            throw new ArgumentException(i18n.MovementRangeTooLong(MaxRangeDays));
        }
        // A missing, zero or negative page falls back to 1, and a missing or non-positive size
        // falls back to the default page size.
        int p = page is > 0 ? page.Value : 1;
        int size = pageSize is > 0 ? pageSize.Value : Paging.DefaultPageSize;

        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking();
        if (itemId is not null)
        {
            q = q.Where(r => r.StockItemId == itemId);
        }
        if (warehouseId is not null)
        {
            q = q.Where(r => r.WarehouseId == warehouseId);
        }
        if (type is { } movementType)
        {
            // The contract enum is converted to the core enum by its numeric value, so both enums
            // must keep matching members.
            StockMovementType coreType = (StockMovementType)movementType;
            q = q.Where(r => r.Type == coreType);
        }
        if (from is { } f)
        {
            q = q.Where(r => r.BusinessDate >= f);
        }
        if (to is { } t)
        {
            q = q.Where(r => r.BusinessDate <= t);
        }
        if (documentId is not null)
        {
            q = q.Where(r => r.DocumentId == documentId);
        }
        if (orderId is not null)
        {
            q = q.Where(r => r.OrderId == orderId);
        }
        // The total is counted on the filtered query before paging, so it covers every matching
        // row, not just this page.
        int total = await q.CountAsync(ct);
        // Newest movements come first by Sequence. For example, page 3 with size 50 skips 100
        // rows.
        List<StockMovement> rows = await q.OrderByDescending(r => r.Sequence).Skip((p - 1) * size).Take(size).ToListAsync(ct);
        List<Guid> itemIds = rows.Select(r => r.StockItemId).Distinct().ToList();
        // Only the items on this page are loaded. A missing item reaches ToDto as null.
        Dictionary<Guid, StockItem> items = (await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToListAsync(ct)).ToDictionary(x => x.Id);
        Dictionary<Guid, string> whNames = (await db.Warehouses.AsNoTracking().ToListAsync(ct)).ToDictionary(x => x.Id, x => x.Name);
        List<Guid> docIds = rows.Where(r => r.DocumentId.HasValue).Select(r => r.DocumentId!.Value).Distinct().ToList();
        // Document numbers are built as prefix, dash and the number zero-padded to six digits, so
        // 42 becomes "-000042" after the prefix.
        Dictionary<Guid, string> docNos = (await db.StockDocuments.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Type, d.No }).ToListAsync(ct))
            .ToDictionary(x => x.Id, x => StockDocument.Prefix(x.Type) + "-" + x.No.ToString("000000"));
        return new PagedResult<StockMovementDto>(
            rows.Select(r => r.ToDto(items.GetValueOrDefault(r.StockItemId), whNames.GetValueOrDefault(r.WarehouseId),
                r.DocumentId is { } docId ? docNos.GetValueOrDefault(docId) : null)).ToList(),
            p, size, total);
    }

    public async Task<StockChainVerifyDto> VerifyChainAsync(CancellationToken ct)
    {
        // Verification starts from the genesis hash and sequence 1. The expected sequence also
        // tells the query where the next batch begins.
        string previous = StockChain.GenesisHash;
        long expected = 1;
        long count = 0;
        while (true)
        {
            // Index-serili Sequence üzerinden (keyset) topla; RAM tüm ledger'a şişmez.
            List<StockMovement> batch = await db.StockMovements
                .FromSqlInterpolated(i18n.HashVerifyMovementsSql(5000, expected))
                .AsNoTracking()
                .ToListAsync(ct);
            // An empty batch means the whole ledger has been checked, so the chain is reported as
            // intact.
            if (batch.Count == 0)
            {
                return new StockChainVerifyDto(true, count, null);
            }
            foreach (StockMovement row in batch)
            {
                // A sequence gap, a broken link to the previous hash or a recomputed hash mismatch
                // stops the check. The result then holds the count verified so far and the failing
                // sequence.
                if (row.Sequence != expected || row.PreviousHash != previous || StockChain.ComputeHash(row) != row.Hash)
                {
                    return new StockChainVerifyDto(false, count, row.Sequence);
                }
                // The current row's hash becomes the link the next row must carry.
                previous = row.Hash;
                expected++;
                count++;
            }
        }
    }
}
