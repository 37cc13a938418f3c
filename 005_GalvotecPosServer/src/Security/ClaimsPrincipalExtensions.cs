/*
 * Reads the POS identity claims off a principal. Missing or malformed user and device ids come
 * back as Guid.Empty, and the session and permission checks only test whether a claim is present.
 */
using System.Security.Claims;
using Galvotec.Pos.Core.Security;

namespace Galvotec.Pos.Server.Security;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// Guid.Empty is the not-logged-in signal that SessionValidationMiddleware checks before it
    /// consults the session cache.
    /// </summary>
    public static Guid GetUserId(this ClaimsPrincipal user)
        => Guid.TryParse(user.FindFirstValue(PosClaimTypes.UserId), out Guid id) ? id : Guid.Empty;

    public static Guid GetDeviceId(this ClaimsPrincipal user)
        => Guid.TryParse(user.FindFirstValue(PosClaimTypes.DeviceId), out Guid id) ? id : Guid.Empty;

    public static bool IsDeviceSession(this ClaimsPrincipal user)
        => user.HasClaim(c => c.Type == PosClaimTypes.DeviceSession);

    public static bool HasPermission(this ClaimsPrincipal user, Permission permission)
        => user.HasClaim(PosClaimTypes.Permission, permission.ToString());
}
