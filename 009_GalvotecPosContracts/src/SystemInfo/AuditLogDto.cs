/*
 * Carries one audit-log entry: who acted, on which device, who approved it, and what changed.
 */
namespace Galvotec.Pos.Contracts.SystemInfo;

public sealed record AuditLogDto(
    long Sequence,
    DateTimeOffset Timestamp,
    Guid? UserId,
    string UserName,
    Guid? DeviceId,
    Guid? ApprovedByUserId,
    string Operation,
    string EntityType,
    string EntityId,
    AuditAction Action,
    string Changes);
