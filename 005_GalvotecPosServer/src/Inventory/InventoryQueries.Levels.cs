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
public sealed partial class InventoryQueries
{
	/// <summary>
	/// Наличности — %I86& по Code/Name, Group, WarehouseId (null =
	/// всички); само активни. Стойност/критичност по ТЕКУЩОТО СС и
	/// MinQuantity. В разбивката по склад само складове с ненулева
	/// наличност — склад без наличност не се разкрива. Сред тях onlyCritical
	/// (резервно съкращение „ниска наличност“). Общо: брой+стойност.
	/// </summary>
	public async Task<StockLevelsDto> LevelsAsync(
		Guid? warehouseId, string? search, string? group,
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
				item.Id, item.Name, item.Code, item.Group, (Contracts.Inventory.StockItemKind)item.Kind,
				InventoryMapping.ToDto(item.Unit), qty, item.AverageCost,
				MoneyMath.Round(qty * item.AverageCost), item.MinQuantity, status,
				levels.Where(b => b.Qty != 0)
					.Select(b => new StockWarehouseLevelDto(b.WarehouseId,
						whName.GetValueOrDefault(b.WarehouseId, "?"), b.Qty))
					.OrderBy(w => w.WarehouseName).ToList()));
		}
		// The grand total adds the already rounded row values and then rounds again.
		return new StockLevelsDto(time.GetLocalNow(), warehouseId,
			MoneyMath.Round(result.Sum(l => l.Value)), result);
	}
}
