namespace Galvotec.Pos.Contracts.Loyalty;

/// <summary>
/// Loyalty-status.
/// </summary>
public sealed record LoyaltyStatusDto(
    bool Enabled,
    bool Licensed,
    bool Configured,
    bool Online,
    DateTimeOffset? LastContactAt,
    DateTimeOffset CheckedAt);
