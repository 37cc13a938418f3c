/*
 * For an authenticated principal, checks the token's user, device, security stamp and permission
 * version against SessionCache, which may read the database, before passing the request on. On an
 * endpoint without anonymous access, a failed check throws DomainException with the failure
 * message. On an anonymous endpoint, the principal is replaced with an unauthenticated one and the
 * request continues. A valid token that carries the PIN-change claim reaches only anonymous
 * endpoints or the listed paths. Unauthenticated requests go straight to the next delegate.
 */
using System.Security.Claims;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.AspNetCore.Authorization;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Ověřuje přihlášený token proti aktuálnímu stavu uživatele a zařízení (přes <see cref="SessionCache"/>).
/// </summary>
public sealed class SessionValidationMiddleware
{
    /// <summary>
    /// These are compared with the request path case-insensitively and are used only for the
    /// PIN-change claim, not for authentication.
    /// </summary>
    private static readonly string[] AnonymousPaths =
    [
        "/api/auth/login",
        "/api/auth/refresh-token",
        // The PIN change itself, which clears the claim.
        PosApi.Routes.AuthChangePin,
    ];

    private readonly RequestDelegate next;

    public SessionValidationMiddleware(RequestDelegate next) => this.next = next;

    public async Task InvokeAsync(HttpContext context, SessionCache cache, PosDbContext db)
    {
        ClaimsPrincipal principal = context.User;
        if (principal.Identity?.IsAuthenticated is true)
        {
            // This is read before validation, so a stale token sent to a public endpoint becomes
            // anonymous instead of failing the request.
            bool anonymousEndpoint = context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() is not null;
            string? failure = await ValidateAsync(context, principal, cache, db);
            if (failure is not null)
            {
                if (anonymousEndpoint)
                {
                    // Neplatný/expirovaný access token nemůže chránit veřejné endpointy, které si načtou nové přihlášení.
                    context.User = new ClaimsPrincipal(new ClaimsIdentity());
                }
                else
                {
                    throw new DomainException(failure);
                }
            }
            else if (!anonymousEndpoint && principal.HasClaim(c => c.Type == PosClaimTypes.PinChangeRequired)
                     && !AnonymousPaths.Any(p => context.Request.Path.Equals(p, StringComparison.OrdinalIgnoreCase)))
            {
                // Token s tímto claimem projde jen na vyjmenované cesty, dokud si uživatel nezmění heslo.
                throw new DomainException(Messages.PasswordChangeRequired);
            }
        }

        await next(context);
    }

    private static async Task<string?> ValidateAsync(HttpContext context, ClaimsPrincipal principal, SessionCache cache, PosDbContext db)
    {
        Guid userId = principal.GetUserId(), deviceId = principal.GetDeviceId();
        if (userId == Guid.Empty || deviceId == Guid.Empty)
        {
            return Messages.NotLoggedIn;
        }

        SessionInfo? session = await cache.GetAsync(db, userId, deviceId, context.RequestAborted, principal.IsDeviceSession());
        // The stamp and permission version must equal the token's claims, so a token signed before
        // either value changed is rejected once the cached entry is reloaded.
        if (session is null || !session.UserActive || !session.DeviceActive
            || session.SecurityStamp != principal.FindFirst(PosClaimTypes.SecurityStamp)?.Value
            || session.PermissionVersion != principal.FindFirst(JwtTokenService.PermissionVersionClaim)?.Value)
        {
            // Only an inactive device gets its own message; every other failure reads as not
            // logged in.
            return session is not null && !session.DeviceActive ? Messages.DeviceNotActivated : Messages.NotLoggedIn;
        }

        return null;
    }
}
