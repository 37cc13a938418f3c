/*
 * Defines the warehouse response record and the create-or-update request, whose data-annotation
 * attributes limit name and kitchen-station lengths and whose initializers make a new request a
 * main, active warehouse.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Response payload for a Warehouse.</summary>
public sealed record WarehouseDto(
    Guid Id,
    string Name,
    WarehouseKind Kind,
    string? KitchenStation,
    bool IsDefault,
    int SortOrder,
    bool IsActive
);

/// <summary>
/// Request payload for creating or updating a warehouse.
/// </summary>
public sealed record WarehouseRequest
{
    /// <summary>
    /// Name must hold 1 to 60 characters.
    /// </summary>
    [Required, StringLength(60, MinimumLength = 1)]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Main unless the request sets another kind.
    /// </summary>
    public WarehouseKind Kind { get; init; } = WarehouseKind.Main;

    [StringLength(40)]
    public string? KitchenStation { get; init; }

    public bool IsDefault { get; init; }

    public int SortOrder { get; init; }

    public bool IsActive { get; init; } = true;
}
