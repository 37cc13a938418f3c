namespace Galvotec.Pos.Core.Inventory;

/// <summary>Depo seçimi: önce mutfağın deposu, sonra ürünün varsayılanı, yoksa varsayılan depo (o da yoksa ilk aktif depo).</summary>
/// <remarks>
/// Aktif depo yoksa planlayıcı düşüm hareketi üretmez.
/// </remarks>
public sealed class WarehouseResolver
{
    private readonly List<Warehouse> _active;
    private readonly Warehouse? _default;

    public WarehouseResolver(IEnumerable<Warehouse> warehouses)
    {
        // Order by SortOrder then Name fixes which warehouse wins when several match a station or
        // none is flagged default.
        _active = warehouses
            .Where(w => w.IsActive)
            .OrderBy(w => w.SortOrder)
            .ThenBy(w => w.Name)
            .ToList();

        // Without a flagged default, the first active warehouse in that order is the fallback.
        _default = _active.FirstOrDefault(w => w.IsDefault) ?? _active.FirstOrDefault();
    }

    /// <summary>Aktif depo yok — planlayıcı bu durumda düşüm bacağını atlar.</summary>
    public bool IsEmpty => _active.Count == 0;

    /// <summary>Hareketin depo adayını çözer; aktif depo yoksa <c>null</c>.</summary>
    public Guid? Resolve(string? kitchenStation, StockItem item)
    {
        // Station names match after trimming and case-insensitively, so " Grill" matches "grill".
        if (!string.IsNullOrWhiteSpace(kitchenStation))
        {
            var station = _active.FirstOrDefault(w =>
                w.KitchenStation is not null &&
                string.Equals(w.KitchenStation.Trim(), kitchenStation.Trim(), StringComparison.OrdinalIgnoreCase));

            if (station is not null)
            {
                return station.Id;
            }
        }

        // The item's preferred warehouse is used only while it is active; otherwise the default
        // applies.
        if (item.DefaultWarehouseId is { } preferred && _active.Any(w => w.Id == preferred))
        {
            return preferred;
        }

        return _default?.Id;
    }
}
