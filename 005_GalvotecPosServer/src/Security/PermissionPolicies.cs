using Galvotec.Pos.Core.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// İzin temelli politikalar: her <see cref="Permission"/> bir politikadır (claim'leri
/// DeviceSession/PinSession zaten <see cref="Permission"/> ToString ile taşır).
/// Endpoint'ler <c>.RequirePermission(Permission.X)</c> ile korunur; <see cref="OpContextFactory"/>
/// içeride izinleri sunucu önbelleğinden okur (savunma derinliği).
/// </summary>
public static class PermissionPolicies
{
    /// <summary>
    /// Policy names are "perm:" plus the enum's ToString, so they must match what AddPosPolicies
    /// registers.
    /// </summary>
    public static string Name(Permission permission) => "perm:" + permission;

    public static void AddPosPolicies(this AuthorizationOptions options)
    {
        // One policy per permission, each requiring an authenticated user holding a permission
        // claim equal to the enum's string form.
        foreach (var permission in PermissionNames.All)
        {
            options.AddPolicy(Name(permission), p => p
                .RequireAuthenticatedUser()
                .RequireClaim(PosClaimTypes.Permission, permission.ToString()));
        }

        // Fallback: hiçbir politikaya bağlanmamış uç nokta sessizce oturumsuz açık kalmasın.
        // FallbackPolicy yalnızca HİÇ [Authorize] olmayan route'lara uygulanır, bu yüzden
        // mevcut politikalar (Name(...)) bundan etkilenmez.
        options.FallbackPolicy = new AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .Build();
    }

    public static TBuilder RequirePermission<TBuilder>(this TBuilder builder, Permission permission)
        where TBuilder : IEndpointConventionBuilder
        => builder.RequireAuthorization(Name(permission));

    /// <summary>
    /// Passes if the user holds at least one of the listed permission claims; an empty list never
    /// passes.
    /// </summary>
    public static TBuilder RequireAnyPermission<TBuilder>(this TBuilder builder,
        params Permission[] permissions) where TBuilder : IEndpointConventionBuilder
        => builder.RequireAuthorization(p => p.RequireAuthenticatedUser()
            .RequireAssertion(ctx => permissions.Any(perm =>
                ctx.User.HasClaim(PosClaimTypes.Permission, perm.ToString()))));
}
