/*
 * Records one loyalty transaction against an order; cloud, payment, approval-expiry and error
 * fields are nullable, and RewardsUnlocked defaults to 0 when omitted.
 */
namespace Galvotec.Pos.Contracts.Loyalty;

public sealed record LoyaltyTransactionDto(
    Guid Id,
    Guid OrderId,
    LoyaltyTransactionKind Kind,
    LoyaltyTransactionStatus Status,
    decimal Amount,
    Guid? CloudTransactionId,
    string MemberDisplayName,
    decimal PointsEarned,
    int StampsEarned,
    DateTimeOffset? ApprovalExpiresAt,
    Guid? PaymentId,
    string? ErrorCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int RewardsUnlocked = 0);
