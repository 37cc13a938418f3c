using System;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Cloud taraf <c>/api/loyalty/rewards-for-cashier</c> cevabının POS tarafındaki ayna kaydı.
/// </summary>
public sealed record CloudReward(
    Guid Id,
    Guid RewardId,
    string Name,
    string? Code,
    string Source,
    string Status,
    DateTime IssuedAt,
    DateTime? ExpiresAt,
    DateTime? RedeemedAt,
    Guid? LocationId = null,
    string? LocationName = null);
