/*
 * Records that carry inventory report data: a variance report with totals for a date range and one
 * line per stock item, and a recipe cost row that sets a product's gross and net sale price beside
 * its recipe cost and profit figures.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvotec.Pos.Contracts.Inventory;

/// <summary>Rozbiezność jednej pozycji: teoretyczny stan (z rozchodu/produkcji) vs korekty z inwentaryzacji i straty.</summary>
public sealed record VarianceLineDto(Guid StockItemId, string Name, StockUnit Unit,
    decimal TheoreticalQuantity, decimal TheoreticalValue, decimal CompQuantity,
    decimal VoidWasteQuantity, decimal WasteQuantity, decimal WasteValue,
    decimal CountAdjustmentQuantity, decimal CountAdjustmentValue, decimal? VariancePercent);

/// <summary>
/// A null WarehouseId leaves the report without a single warehouse; header totals sit beside the
/// per-item Lines.
/// </summary>
public sealed record VarianceReportDto(DateOnly From, DateOnly To, Guid? WarehouseId,
    decimal TheoreticalValue, decimal WasteValue, decimal CountAdjustmentValue,
    IReadOnlyList<VarianceLineDto> Lines);

/// <summary>
/// PortionId and PortionName are null for a product-level row; HasRecipe marks whether a recipe
/// backs RecipeCost.
/// </summary>
public sealed record RecipeCostDto(Guid ProductId, string ProductName, Guid? PortionId, string? PortionName, string? CategoryName,
    decimal SalePriceGross, decimal TaxRatePercent, decimal SalePriceNet, decimal RecipeCost,
    decimal GrossProfit, decimal? FoodCostPercent, decimal? MarginPercent, bool HasRecipe);
