/*
 * Immutable record of one cash movement; the trailing optional fields default to null so callers
 * may leave them out.
 */
namespace Galvotec.Pos.Contracts.Cash;

public sealed record CashMovementDto(
    Guid Id,
    CashMovementType Type,
    decimal Amount,
    string? Reason,
    string? UserName,
    DateTimeOffset CreatedAt,
    CashMovementPurpose? Purpose = null,
    string? ReceivedByName = null,
    string? ApprovedByName = null,
    Guid? RefId = null,
    string? OwnerAccountName = null,
    string? Note = null);
