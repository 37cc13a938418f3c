namespace Galvotec.Pos.Server.Branch;

/// <summary>
/// What applying a central menu package changed on this branch (<see cref="BranchService.ApplyAsync"/>);
/// the import result reports these counts.
/// </summary>
public sealed class BranchApplyCounts
{
    public int CategoriesCreated { get; set; }
    public int CategoriesUpdated { get; set; }
    public int ModifierGroupsCreated { get; set; }
    public int ModifierGroupsUpdated { get; set; }
    public int ProductsCreated { get; set; }
    public int ProductsUpdated { get; set; }
    public int ProductsDeactivated { get; set; }
    public int PriceOverridesApplied { get; set; }
}
