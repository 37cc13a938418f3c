/*
 * Warehouse master record. Update checks the kind and text fields, and both Update and SetDefault
 * keep the rule that a default warehouse must be active.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Inventory;

/// <summary>Depo.</summary>
public sealed class Warehouse : Entity
{
    private Warehouse() { Name = string.Empty; }

    public Warehouse(string name, WarehouseKind kind, string? kitchenStation = null,
        bool isDefault = false, int sortOrder = 0)
    {
        // Update runs while IsDefault is still false, so its default-and-inactive check cannot
        // fail here. The default flag is applied after it.
        Update(name, kind, kitchenStation, sortOrder, isActive: true);
        IsDefault = isDefault;
    }

    public string Name { get; private set; } = string.Empty;
    public WarehouseKind Kind { get; private set; }
    public string? KitchenStation { get; private set; }
    public bool IsDefault { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, WarehouseKind kind, string? kitchenStation,
        int sortOrder, bool isActive)
    {
        if (!Enum.IsDefined(kind))
            throw new DomainException("validation_failed");
        Name = RequireText(name, "name_required", 60);
        Kind = kind;
        KitchenStation = OptionalText(kitchenStation, 40);
        SortOrder = sortOrder;
        // A default warehouse cannot be deactivated. The default flag must be cleared with
        // SetDefault first.
        if (IsDefault && !isActive)
            throw new DomainException("stock_warehouse_invalid");
        IsActive = isActive;
    }

    public void SetDefault(bool isDefault)
    {
        // Only an active warehouse can become the default, while clearing the flag is always
        // allowed.
        if (isDefault && !IsActive)
            throw new DomainException("stock_warehouse_invalid");
        IsDefault = isDefault;
    }
}
