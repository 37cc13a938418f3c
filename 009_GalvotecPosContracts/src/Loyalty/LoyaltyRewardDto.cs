/*
 * Immutable reward record; RedeemedAt is nullable and may hold no timestamp.
 */
namespace Galvotec.Pos.Contracts.Loyalty;

public sealed record LoyaltyRewardDto(
    Guid Id,
    string Name,
    string Code,
    string Status,
    DateTimeOffset? RedeemedAt);
