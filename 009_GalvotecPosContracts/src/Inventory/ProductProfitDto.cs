/*
 * Immutable record carrying one product's sold quantity, revenue, cost of sales and profit
 * figures.
 */
using System;

namespace Galvotec.Pos.Contracts.Inventory;

public sealed record ProductProfitDto(
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal RevenueGross,
    decimal RevenueNet,
    decimal CostOfSales,    // food cost
    decimal GrossProfit,
    decimal? FoodCostPercent
);
