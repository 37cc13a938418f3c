/*
 * Pairs a receipt lot with the quantity of current stock attributed to it.
 */
namespace Galvotec.Pos.Core.Inventory;

public sealed record LotRemaining(ReceiptLot Lot, decimal Remaining);
