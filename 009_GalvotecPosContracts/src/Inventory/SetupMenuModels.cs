using System.ComponentModel.DataAnnotations;

using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>One product row of the setup request.</summary>
public sealed record SetupMenuEntry
{
    /// <summary>
    /// An all-zero id fails validation even though Guid is non-nullable and defaults to it.
    /// </summary>
    [NotEmptyGuid]
    public Guid ProductId { get; init; }

    /// <summary>
    /// Rejects numeric casts that name no defined StockSetupChoice member.
    /// </summary>
    [EnumDataType(typeof(StockSetupChoice))]
    public StockSetupChoice Choice { get; init; }

    /// <summary>
    /// Null skips the check; a given pack must hold at least two units, so one is refused.
    /// </summary>
    [Range(2, 10000)]
    public int? PackSize { get; init; }

    /// <summary>
    /// Null skips the check; zero is accepted as a price.
    /// </summary>
    [Range(0, 1000000)]
    public decimal? PurchasePrice { get; init; }

    /// <summary>Ingredients of a recipe product.</summary>
    [CountRange(0, 30)]
    public List<SetupRecipeLine> Lines { get; init; } = new();
}

/// <summary>The setup request.</summary>
public sealed record SetupMenuRequest
{
    /// <summary>
    /// Caps one request at 500 products and refuses an empty list.
    /// </summary>
    [Required]
    [CountRange(1, 500)]
    public List<SetupMenuEntry> Items { get; init; } = new();
}

/// <summary>Per-item outcome.</summary>
public sealed record SetupMenuResultItem(
    Guid ProductId,
    string? ProductName,
    StockSetupChoice Choice,
    bool Done,
    Guid? StockItemId,
    string? Reason);

/// <summary>Setup outcome: per-branch counts plus a per-item list.</summary>
public sealed record SetupMenuResultDto(
    int ItemsCreated,
    int Linked,
    int RecipesCreated,
    int Untracked,
    int Skipped,
    IReadOnlyList<SetupMenuResultItem> Items);

/// <summary>
/// Which catalog products are set up as resale, recipe or untracked.
/// </summary>
public sealed record StockSetupStateDto(
    IReadOnlyList<Guid> ResaleProductIds,
    IReadOnlyList<Guid> RecipeProductIds,
    IReadOnlyList<Guid> UntrackedProductIds);
