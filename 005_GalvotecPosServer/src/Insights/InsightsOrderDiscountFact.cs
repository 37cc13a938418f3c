namespace Galvotec.Pos.Server.Insights;

/// <summary>Staff / promotion discounts from an <b>order header</b> (not line-level).</summary>
/// <param name="DiscountByUserId">Who applied the discount, if recorded.</param>
/// <param name="DiscountAmount">Total discount on the order.</param>
/// <param name="PromotionDiscountAmount">Automatic promotion discount on the order.</param>
public sealed record InsightsOrderDiscountFact(
    Guid WaiterUserId, Guid? DiscountByUserId, decimal DiscountAmount, decimal PromotionDiscountAmount);
