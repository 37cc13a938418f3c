/*
 * Reports a stock chain check: validity, count checked, optional break sequence.
 */
namespace Galvotec.Pos.Contracts.Inventory;

public sealed record StockChainVerifyDto(bool IsValid, long CheckedCount, long? BrokenAtSequence);
