/*
 * Holds a line id, name, quantity and amount as one immutable value record.
 */
namespace Galvotec.Pos.Core.Orders;

public sealed record FiscalReturnLineRecord(Guid LineId, string Name, decimal Quantity, decimal Amount);
