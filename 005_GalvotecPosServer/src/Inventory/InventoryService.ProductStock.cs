/*
 * Answers inventory read queries for the POS server. One query returns a filtered, paged list of
 * stock documents as summaries. Another returns a paged list of products with their on-hand
 * balances. A helper maps the product ids referenced by stock items to product names. Each query
 * applies its filters first, counts the matches, and then orders and pages the rows, so the
 * reported total covers every match and not just the current page.
 */
using System.Linq.Expressions;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Inventory;
using Microsoft.EntityFrameworkCore;
using StockDocumentStatus = Galvotec.Pos.Contracts.Inventory.StockDocumentStatus;
using StockDocumentType = Galvotec.Pos.Contracts.Inventory.StockDocumentType;

namespace Galvotec.Pos.Server.Inventory;

public sealed partial class InventoryService
{
    /// <summary>
    /// Builds an id-to-name map from the distinct, non-null product ids of the items. When no item
    /// has a product id, the database is skipped and an empty map is returned. Ids with no matching
    /// product are simply absent from the result.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadProductNamesForItemsAsync(
        IReadOnlyCollection<StockItem> items, CancellationToken ct)
    {
        var ids = items.Where(x => x.ProductId.HasValue).Select(x => x.ProductId!.Value).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<Guid, string>();
        return await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }

    public async Task<PagedResult<StockDocumentSummaryDto>> ListDocumentsAsync(
        int? page, int? pageSize, StockDocumentType? type, StockDocumentStatus? status, DateOnly? from, DateOnly? to,
        Guid? supplierId, CancellationToken ct)
    {
        // The page is 1-based, as the Skip below shows. For example, page 3 with size 20 skips 40
        // rows.
        var (p, ps) = Paging.Normalize(page, pageSize);
        IQueryable<StockDocument> q = _db.StockDocuments.AsNoTracking().Include(d => d.Lines);
        if (type is { } t)
            q = q.Where(d => d.Type == (Galvotec.Pos.Core.Inventory.StockDocumentType)(int)t);
        if (status is { } s)
            q = q.Where(d => d.Status == (Galvotec.Pos.Core.Inventory.StockDocumentStatus)(int)s);
        if (from is not null)
            q = q.Where(d => d.BusinessDate >= from.Value);
        if (to is not null)
            q = q.Where(d => d.BusinessDate <= to.Value);
        if (supplierId is not null)
            q = q.Where(d => d.SupplierId == supplierId.Value);
        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(d => d.CreatedAt)
            .Skip((p - 1) * ps)
            .Take(ps)
            .AsSplitQuery()
            .ToListAsync(ct);
        var names = await LoadProductNamesAsync(ct);
        var items = rows.Select(d => new StockDocumentSummaryDto(
            d.Id,
            (StockDocumentType)(int)d.Type,
            (StockDocumentStatus)(int)d.Status,
            d.BusinessDate,
            d.DocumentNo,
            d.SupplierId,
            d.Lines.Count,
            d.TotalAmount,
            d.CreatedAt)).ToList();
        return new PagedResult<StockDocumentSummaryDto>(items, p, ps, total);
    }

    public async Task<PagedResult<StockItemDto>> GetStockAsync(
        int? page, int? pageSize, string? search, string? group, bool? includeInactive, CancellationToken ct)
    {
        var (p, ps) = Paging.Normalize(page, pageSize);
        IQueryable<Galvotec.Pos.Core.Menu.Product> q = _db.Products.AsNoTracking();
        // A null or false value both hide inactive products. Only an explicit true includes them.
        if (includeInactive != true)
            q = q.Where(x => x.IsActive);
        if (!string.IsNullOrWhiteSpace(group))
        {
            Guid gid;
            // Text that parses as a Guid filters by group id. Any other text matches as a
            // substring of the group name.
            q = Guid.TryParse(group.Trim(), out gid)
                ? q.Where(x => x.GroupId == gid)
                : q.Where(x => x.Group != null && x.Group.Name.Contains(group.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            q = q.Where(x => x.Name.Contains(term) || (x.Barcode != null && x.Barcode.Contains(term)));
        }
        var total = await q.CountAsync(ct);
        var products = await q.OrderBy(x => x.Name).Skip((p - 1) * ps).Take(ps).ToListAsync(ct);
        // Balances are fetched only for products on this page. A product with no balance entry
        // shows 0.
        var balances = await GetOnHandBalancesAsync(products.Select(x => x.Id), ct);
        var items = products.Select(x => new StockItemDto(
            x.Id, x.Name, x.Barcode, x.GroupId, x.Group?.Name, x.Vat, x.Unit,
            balances.TryGetValue(x.Id, out var bal) ? bal : 0m,
            x.LowStockThreshold,
            x.SupplierId,
            x.CostPrice,
            x.Department,
            x.BrandId)).ToList();
        return new PagedResult<StockItemDto>(items, p, ps, total);
    }
}
