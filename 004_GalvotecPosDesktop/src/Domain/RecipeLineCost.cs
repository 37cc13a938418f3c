namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// What one recipe line costs to deduct, in stock-unit terms.
/// </summary>
public sealed record RecipeLineCost(decimal NetStockQuantity, decimal GrossStockQuantity, decimal Cost);
