/*
 * Describes the signed-in user: role, granted permissions, permissions that need approval,
 * optional discount and comp limits, and the device identifier.
 */
using Galvotec.Pos.Contracts.Common;

namespace Galvotec.Pos.Contracts.Auth;

public sealed record CurrentUserDto(
    Guid                        Id,
    string                      Name,
    Guid                        RoleId,
    string                      RoleName,
    IReadOnlyList<Permission>   Permissions,
    IReadOnlyList<Permission>   ApprovalRequired,
    decimal?                    MaxDiscountPercent,
    decimal?                    DailyCompLimit,
    Guid                        DeviceId
);
