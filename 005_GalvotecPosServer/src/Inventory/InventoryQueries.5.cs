using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Inventory;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Inventory;

/// <summary>
/// Упрощ 1CB+4.1: запросы наличностей и движения в склада.
///
/// Наличност = <c>SUM(Quantity)</c> от append-only <see cref="StockMovement"/>
/// (с знак по вид; InventoryException с минус): GroupBy(STBI, склад) → SUM.
/// Без модел „баланс“ — кеш би се разминал.
///
/// Стойност = наличност × текущо СС. Критичен = наличност &lt; MinQuantity.
/// Движение: филтри по стока/склад/вид/период/документ/поръчка, най-новото
/// първо; имена/кодове с по груповите заявки (без N+1).
/// </summary>
public sealed class InventoryQueries(PosDbContext db, TimeProvider clock)
{
	/// <summary>
	/// Наличности 4.1 — %I86& по Code/Name, Group, WarehouseId (null =
	/// всички); само активни. Стойност/критичност по ТЕКУЩОТО СС и
	/// MinQuantity. В разбивката по склад само складове с ненулева
	/// наличност — склад без наличност не се разкрива. Сред тях onlyCritical
	/// (резервно съкращение „ниска наличност“). Общо: брой+стойност.
	/// </summary>
	public async Task<StockLevelsDto> GetStockLevelsAsync(
		string? search, string? group, Guid? warehouseId,
		bool onlyCritical, CancellationToken ct)
	{
		var query = db.StockItems.AsNoTracking()
			.Where(i => i.IsActive);
		if (!string.IsNullOrWhiteSpace(search))
			query = query.Where(i => i.Name.Contains(search.Trim())
				|| i.Code == search.Trim());
		if (!string.IsNullOrWhiteSpace(group))
			query = query.Where(i => i.Group == group.Trim());
		var items = await query
			.OrderBy(i => i.Group).ThenBy(i => i.Name)
			.ToListAsync(ct);

		var ids = items.Select(i => i.Id).ToList();
		// Quantity is summed from signed movements per article and warehouse; nothing stores a
		// running balance.
		var raw = await db.StockMovements.AsNoTracking()
			.Where(m => ids.Contains(m.StockItemId))
			.GroupBy(m => new { m.StockItemId, m.WarehouseId })
			.Select(g => new { g.Key.StockItemId, g.Key.WarehouseId,
				Qty = g.Sum(m => m.Quantity) })
			.ToListAsync(ct);
		var whName = await db.Warehouses.AsNoTracking()
			.ToDictionaryAsync(w => w.Id, w => w.Name, ct);
		var byItem = raw.ToLookup(b => b.StockItemId);

		var result = new List<StockLevelDto>();
		foreach (var item in items)
		{
			// A warehouse filter is applied in memory after summing, so an article with no
			// movements in that warehouse still appears, with quantity zero.
			var levels = byItem[item.Id]
				.Where(b => warehouseId is null || b.WarehouseId == warehouseId)
				.ToList();
			var qty = StockMath.Qty(levels.Sum(b => b.Qty));
			var status = InventoryAnalytics.Status(qty, item.MinQuantity);
			// Only status Ok is dropped, so every other status counts as critical here.
			if (onlyCritical && status == StockLevelStatus.Ok) continue;
			result.Add(new StockLevelDto(
				item.Id, item.Name, item.Code, item.Group, item.Kind,
				InventoryMapping.ToDto(item.Unit), qty, item.AverageCost,
				MoneyMath.Round(qty * item.AverageCost), item.MinQuantity, status,
				levels.Where(b => b.Qty != 0)
					.Select(b => new StockWarehouseLevelDto(b.WarehouseId,
						whName.GetValueOrDefault(b.WarehouseId, "?"), b.Qty))
					.OrderBy(w => w.WarehouseName).ToList()));
		}
		// The grand total adds the already rounded row values and then rounds again.
		return new StockLevelsDto(clock.GetLocalNow(), warehouseId,
			MoneyMath.Round(result.Sum(l => l.Value)), result);
	}

	/// <summary>
	/// Движение на стоките — %I86& по Id на STBI/склад/вид/период/
	/// документ/поръчка, най-новото първо.
	/// </summary>
	public async Task<PagedResult<StockMovementDto>> GetMovementsAsync(
		int? page, int? pageSize, Guid? itemId, Guid? warehouseId,
		StockMovementType? type, DateOnly? from, DateOnly? to,
		Guid? documentId, Guid? orderId, CancellationToken ct)
	{
		var q = db.StockMovements.AsNoTracking()
			.Where(m => itemId == null || m.StockItemId == itemId)
			.Where(m => warehouseId == null || m.WarehouseId == warehouseId)
			.Where(m => type == null || m.Type == type)
			.Where(m => from == null || m.DocumentDate >= from)
			.Where(m => to == null || m.DocumentDate <= to)
			.Where(m => documentId == null || m.OriginDocumentId == documentId)
			.Where(m => orderId == null || m.OriginOrderId == orderId);
		// Total is counted over the full filtered set before paging, so it stays the same on every
		// page and is zero when nothing matches.
		var total = await q.CountAsync(ct);
		var rows = await db.ApplyPaging(
				q.OrderByDescending(m => m.DocumentDate)
				.ThenByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id),
				page, pageSize)
			.ToListAsync(ct);
		// Names and codes are loaded for the current page only, in one query each, instead of one
		// lookup per row.
		var items = await db.StockItems.AsNoTracking()
			.Where(i => rows.Select(m => m.StockItemId).Contains(i.Id))
			.ToDictionaryAsync(i => i.Id, ct);
		var whs = await db.Warehouses.AsNoTracking()
			.Where(w => rows.Select(m => m.WarehouseId).Contains(w.Id))
			.ToDictionaryAsync(w => w.Id, w => w.Name, ct);
		return PagingResults.From(rows, total, page, pageSize,
			m => InventoryMapping.ToDto(
				m, items.GetValueOrDefault(m.StockItemId)?.Code ?? "?",
				items.GetValueOrDefault(m.StockItemId)?.Name ?? "?",
				whs.GetValueOrDefault(m.WarehouseId, "?")));
	}
}
