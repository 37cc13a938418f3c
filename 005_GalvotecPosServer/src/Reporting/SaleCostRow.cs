using Galvotec.Pos.Core.Inventory;

namespace Galvotec.Pos.Server.Reporting;

/// <summary>
/// Stock movement value of sales, per product and movement type (<see cref="ExecCosts.SaleCostsAsync"/>).
/// Outgoing stock is negative, so the cost of a sale is the negated <see cref="Value"/>.
/// </summary>
public sealed record SaleCostRow(Guid? ProductId, StockMovementType Type, decimal Value);
