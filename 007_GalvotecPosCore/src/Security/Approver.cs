namespace Galvotec.Pos.Core.Security;

// PIN'i girilip kimliği DOĞRULANAN onaycı kullanıcı.
public sealed record Approver(Guid UserId, string UserName, IReadOnlySet<Permission> Permissions, RoleLimits Limits);
