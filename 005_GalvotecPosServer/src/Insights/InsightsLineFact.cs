namespace Galvotec.Pos.Server.Insights;
/// <summary>
/// One settled line, reduced to the facts the insights derivation needs.
/// Record equality compares every fact, so a changed line yields a different record.
/// </summary>
public sealed record InsightsLineFact(
	Guid OrderId,
	bool OrderClosed,
	Guid WaiterUserId,
	bool IsVoided,
	bool IsComplimentary,
	Guid? CompByUserId,
	Guid? DiscountByUserId,
	Guid? VoidedByUserId,
	Guid? VoidApprovedByUserId,
	decimal GrossAmount,
	decimal DiscountAmount,
	decimal PromotionDiscountAmount);
