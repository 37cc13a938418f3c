/*
 * Holds a module list with net and gross prices and optional currencies at both list and module
 * level.
 */
namespace Galvotec.Pos.Server.Integration.Licensing;

public sealed record StoreCloudModule
{
    /// <summary>
    /// Unset text fields and the list fall back to empty values, so they are never null.
    /// </summary>
    public string Module { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Description { get; init; }
    public decimal? AnnualPrice { get; init; }
    public decimal? AnnualPriceGross { get; init; }
    public string? Currency { get; init; }
}

public sealed record StoreCloudModules
{
    public IReadOnlyList<StoreCloudModule> Modules { get; init; } = [];
    public string? Currency { get; init; }
}
