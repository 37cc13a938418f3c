/*
 * Carries counter top-up availability, amount bounds, card flag and void window in minutes.
 */
namespace Galvotec.Pos.Contracts.Loyalty;

public sealed record LoyaltyCounterTopUpSettingsDto(
    bool Available,
    string? LockReason,
    decimal MinAmount,
    decimal MaxAmount,
    decimal ManagerThreshold,
    bool AllowCard,
    int VoidWindowMinutes);
