/*
 * Holds a menu category's name, ordering, colour and kitchen routing. Update is the one path that
 * sets name, sort order, colour, primary station and active flag, and the public constructor goes
 * through it with isActive true, so a new category starts active. SetStations instead replaces the
 * primary and extra stations together from a station list.
 */
using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Core.Menu;

/// <summary>Product category with sort/colour/station.</summary>
public sealed class Category : Entity
{
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// This path sets only Name, so IsActive stays false and the other values keep their defaults.
    /// </summary>
    private Category() { Name = string.Empty; }

    public Category(string name, int sortOrder = 0, string? color = null, string? kitchenStation = null)
    { Update(name, sortOrder, color, kitchenStation, true); }

    public int SortOrder { get; private set; }
    public string? Color { get; private set; }
    public string? KitchenStation { get; private set; }
    /// <summary>Extra stations.</summary>
    public string? ExtraStations { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string name, int sortOrder, string? color, string? kitchenStation, bool isActive)
    {
        Name = RequireText(name, "name_required", 60);
        SortOrder = sortOrder;
        Color = OptionalText(color, 9);
        KitchenStation = OptionalText(kitchenStation, 40);
        IsActive = isActive;
    }

    /// <summary>
    /// Update never touches ExtraStations, so this is the only shown way to set it.
    /// </summary>
    public void SetStations(IEnumerable<string> stations)
    {
        (KitchenStation, ExtraStations) = StationList.Split(stations);
    }

    /// <summary>
    /// Only the flag changes; LineBuilder.Build rejects any product whose category is present and
    /// inactive.
    /// </summary>
    public void Deactivate() => IsActive = false;
}
