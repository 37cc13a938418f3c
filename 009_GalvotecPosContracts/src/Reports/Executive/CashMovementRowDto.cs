namespace Galvotec.Pos.Contracts.Reports.Executive;

/// <summary>
/// Cash-movement timeline row DTO.
/// </summary>
public sealed record CashMovementRowDto(
    DateTimeOffset At,
    CashMovementType Type,
    decimal Amount,
    string? Reason,
    string UserName,
    bool IsLoyaltyTopUp);
