using Galvotec.Pos.Contracts.Common;
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>
/// Body of <c>POST /api/edu/inventory/setup-recipes</c>. Gives each listed product
/// its recipe lines, creating the hidden stock items for the ingredients where
/// they do not exist yet.
/// </summary>
public sealed record SetupRecipesRequest
{
    /// <summary>
    /// Between 1 and 500 recipe entries per call, bounding the work of one batch.
    /// </summary>
    [Required]
    [CountRange(1, 500)]
    public List<SetupRecipeEntry> Recipes { get; init; } = [];
}

/// <summary>One product plus its ingredient lines.</summary>
public sealed record SetupRecipeEntry
{
    /// <summary>
    /// Guid.Empty is rejected, so a default-initialised entry cannot reach product lookup.
    /// </summary>
    [NotEmptyGuid]
    public Guid ProductId { get; init; }

    /// <summary>
    /// Each product takes 1 to 30 ingredient lines.
    /// </summary>
    [Required]
    [CountRange(1, 30)]
    public List<SetupRecipeLine> Lines { get; init; } = [];
}

/// <summary>
/// One ingredient line. <see cref="IngredientName"/> keys the hidden stock item
/// (created when not already present, otherwise reused). On an existing item
/// <see cref="StockUnit"/> is authoritative; on a new one it defines it
/// (default KG). <see cref="Group"/> is stamped on new items only.
/// </summary>
public sealed record SetupRecipeLine
{
    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string IngredientName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to Kilogram when omitted, and only matters when the stock item is newly created.
    /// </summary>
    public StockUnit StockUnit { get; init; } = StockUnit.Kilogram;

    [StringLength(60)]
    public string? Group { get; init; }

    /// <summary>
    /// Must be positive; zero fails the 0.0001 lower bound.
    /// </summary>
    [Range(0.0001, 1000000)]
    public decimal Quantity { get; init; }

    public StockUnit? Unit { get; init; }

    /// <summary>
    /// Capped at 95 so at least 5% of the quantity remains usable after waste.
    /// </summary>
    [Range(0, 95)]
    public decimal WastePercent { get; init; }
}

/// <summary>Per-batch result.</summary>
public sealed record SetupRecipesResultDto(
    int RecipesCreated,
    int RecipesSkipped,
    int ItemsCreated,
    IReadOnlyList<SetupRecipeResultItem> Items);

/// <summary>Per-row outcome — <see cref="Reason"/> explains why a row was skipped.</summary>
public sealed record SetupRecipeResultItem(
    Guid ProductId,
    string ProductName,
    bool Created,
    string? Reason = null);
