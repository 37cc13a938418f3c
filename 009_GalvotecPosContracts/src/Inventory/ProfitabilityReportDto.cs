/*
 * Immutable record of profitability totals over a From–To date range, with one ProductProfitDto
 * entry per product.
 */
using System;
using System.Collections.Generic;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record ProfitabilityReportDto(
    DateOnly From,
    DateOnly To,
    decimal RevenueNet,
    decimal CostOfSales,
    decimal CompCost,
    decimal WasteCost,
    decimal GrossProfit,
    decimal? FoodCostPercent,
    IReadOnlyList<ProductProfitDto> Products
);
