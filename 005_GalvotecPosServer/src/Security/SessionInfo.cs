using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Server.Security;

/// <summary>Bearer ile çözümlenmiş oturum özeti: kullanıcı, rol, yetki kümesi, versiyonlar ve cihaz durumu.</summary>
public sealed record SessionInfo(
    Guid UserId,
    string UserName,
    bool UserActive,
    string SecurityStamp,
    Guid RoleId,
    string RoleName,
    string PermissionVersion,
    IReadOnlySet<Permission> Permissions,
    RoleLimits Limits,
    bool DeviceActive);
