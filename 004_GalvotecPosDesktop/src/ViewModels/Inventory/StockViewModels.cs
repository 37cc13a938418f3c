/*
 * Immutable row wrappers that turn inventory report DTOs into display strings for stock movements,
 * variance lines and recipe costing. Money is formatted as TRY, and percents use the Turkish
 * culture from Money. Quantities and unit costs are formatted in each DTO's own unit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Desktop.Domain;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed record MovementRow(StockMovementDto Dto)
{
    public string When => Dto.OccurredAt.ToLocalTime().ToString("dd.MM HH:mm", Money.Turkish);
    public string TypeText => StockTexts.Of(Dto.Type) + (Dto.IsReversal ? " ↺" : string.Empty);
    /// <summary>
    /// A plus is prefixed only for positive quantities, so zero and negative values get no added
    /// sign.
    /// </summary>
    public string QuantityText =>
        (Dto.Quantity > 0 ? "+" : string.Empty) + StockUnits.FormatQuantity(Dto.Quantity, Dto.Unit);
    public string CostText => StockUnits.FormatUnitCost(Dto.UnitCost, Dto.Unit);
    public string TotalText => Money.Format(Dto.TotalCost, "TRY");

    /// <summary>
    /// The document code comes first. Without it, an order-linked movement shows the from-order
    /// text and any other shows its reason. If all of these are null, the result is empty text.
    /// </summary>
    public string Reference => Dto.DocumentCode
        ?? (Dto.OrderId is not null ? Strings.Rpt_FromOrder : Dto.Reason)
        ?? string.Empty;

    public bool IsIn => Dto.Quantity > 0;
}

public sealed record VarianceRow(VarianceLineDto Dto)
{
    public string Theoretical => StockUnits.FormatQuantity(Dto.TheoreticalQuantity, Dto.Unit);
    public string TheoreticalValue => Money.Format(Dto.TheoreticalValue, "TRY");
    /// <summary>
    /// Both waste quantities are summed before formatting, so 1.5 and 0.5 show as 2 in the line's
    /// unit.
    /// </summary>
    public string Waste => StockUnits.FormatQuantity(Dto.WasteQuantity + Dto.VoidWasteQuantity, Dto.Unit);

    public string Adjustment =>
        (Dto.CountAdjustmentQuantity > 0 ? "+" : string.Empty)
        + StockUnits.FormatQuantity(Dto.CountAdjustmentQuantity, Dto.Unit);
    public string AdjustmentValue => Money.Format(Dto.CountAdjustmentValue, "TRY");

    public string Percent => Dto.VariancePercent is { } p
        ? "%" + p.ToString("0.0", Money.Turkish) : "—";

    /// <summary>
    /// The absolute value is compared, so both -5 and 5 count as high. A null percent is never
    /// high.
    /// </summary>
    public bool IsHigh => Dto.VariancePercent is { } p && Math.Abs(p) >= 5m;
}

public sealed record RecipeCostRow(RecipeCostDto Dto)
{
    public string Name => Dto.PortionName is null ? Dto.ProductName : $"{Dto.ProductName} · {Dto.PortionName}";
    public string Price => Money.Format(Dto.SalePriceGross, "TRY");
    public string Net => Money.Format(Dto.SalePriceNet, "TRY");
    /// <summary>
    /// Without a recipe, the cost cell shows the no-recipe text and profit shows a dash. FoodCost
    /// checks only its own percent, while Margin requires both a recipe and a percent.
    /// </summary>
    public string Cost => Dto.HasRecipe ? Money.Format(Dto.RecipeCost, "TRY") : Strings.Rpt_NoRecipe;
    public string Profit => Dto.HasRecipe ? Money.Format(Dto.GrossProfit, "TRY") : "—";
    public string FoodCost => Dto.FoodCostPercent is { } f ? "%" + f.ToString("0.0", Money.Turkish) : "—";

    public string Margin =>
        Dto.HasRecipe && Dto.MarginPercent is { } m ? "%" + m.ToString("0.0", Money.Turkish) : "—";

    /// <summary>Maliyet oranı eşiği; reçete tanımsızsa 0.</summary>
    public int Level => Dto.HasRecipe ? RecipeMath.FoodCostLevel(Dto.FoodCostPercent) : 0;
}
