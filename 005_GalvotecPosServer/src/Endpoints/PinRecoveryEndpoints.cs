/*
 * Maps the anonymous PIN-recovery routes and the admin recovery-code routes, and every handler
 * delegates to PinRecoveryService. The anonymous routes share one group that applies request
 * validation, licence exemption, no authentication and the "auth" rate limiter. Per the route
 * summaries, a client gets the options first. It then obtains a recovery ticket either through
 * cloud start, verify or status or through the offline recovery code. Finally it calls complete
 * with that ticket. The admin group needs ManageSettings, and creating a code also needs an
 * approver who holds ManageSettings.
 */
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// "PIN'imi unuttum" akışı: seçenekler → doğrulama (bulut kodu veya kurtarma kodu) → kurtarma
/// bileti → yeni yönetici kullanıcı + operasyon PIN'i. Ayrıca yönetici kurtarma kodunun
/// durumu ve PIN onaylı yeniden oluşturulması.
/// </summary>
public static class PinRecoveryEndpoints
{
    public static void MapPinRecoveryEndpoints(this IEndpointRouteBuilder app)
    {
        // Recovery routes must work for a user who cannot log in, so they allow anonymous access.
        // The shared "auth" rate limit is what throttles repeated attempts on them.
        var anon = app.MapGroup(string.Empty).WithTags("Kimlik")
            .AddEndpointFilter<ValidationFilter>().LicenseExempt().AllowAnonymous()
            .RequireRateLimiting("auth");

        anon.MapPost("/api/v1/auth/recovery/options",
            (PinRecoveryDeviceRequest r, PinRecoveryService s, CancellationToken ct) => s.OptionsAsync(r, ct))
            .WithSummary("PIN'imi unuttum: açık yollar (bulut kodu, kurtarma kodu) ve destek iletişimi.");

        anon.MapPost("/api/v1/auth/recovery/cloud/start",
            (PinRecoveryDeviceRequest r, PinRecoveryService s, CancellationToken ct) => s.StartCloudAsync(r, ct))
            .WithSummary("Bulut kodu: işletmenin kayıtlı WhatsApp'ına ve e-postasına tek kullanımlık kod (cihaz imzalı Cloud.Api isteği) + destek numarası.");
        anon.MapPost("/api/v1/auth/recovery/cloud/verify",
            (VerifyCloudPinRecoveryRequest r, PinRecoveryService s, CancellationToken ct) => s.VerifyCloudAsync(r, ct))
            .WithSummary("Bulut kodunu doğrula → imzalı izin denetlenir → kurtarma bileti.");
        anon.MapPost("/api/v1/auth/recovery/cloud/status",
            (CloudPinRecoveryStatusRequest r, PinRecoveryService s, CancellationToken ct) => s.CloudStatusAsync(r, ct))
            .WithSummary("GALVOTEC destek onayı geldi mi → onaylandıysa kurtarma bileti.");

        anon.MapPost("/api/v1/auth/recovery/code",
            (RecoveryCodeLoginRequest r, PinRecoveryService s, CancellationToken ct) => s.VerifyRecoveryCodeAsync(r, ct))
            .WithSummary("Kurtarma kodu (çevrimdışı) → kurtarma bileti. 5 hatada 30 dk kalıcı kilit.");

        anon.MapPost("/api/v1/auth/recovery/complete",
            (CompletePinRecoveryRequest r, PinRecoveryService s, CancellationToken ct) => s.CompleteAsync(r, ct))
            .WithSummary("Bilet + yönetici kullanıcı + yeni PIN. Kurtarma koduyla yapıldıysa yeni kod yalnız bu yanıtta döner.");

        // ---------------- yönetici kurtarma kodu (PIN onaylı) ----------------
        var admin = app.MapGroup("/api/v1/auth/recovery-code").WithTags("Kimlik")
            .AddEndpointFilter<ValidationFilter>().LicenseExempt().RequirePermission(Permission.ManageSettings);

        admin.MapGet("/",
            (PinRecoveryService s, CancellationToken ct) => s.CodeStatusAsync(ct))
            .WithSummary("Yönetici kurtarma kodu var mı (kodun kendisi dönmez).");

        admin.MapPost("/", async (PinRecoveryService s, OpContextFactory f, CancellationToken ct) =>
        {
            // The operation context is built first, under the action name
            // "auth.recovery-code-created", because both checks below read from it.
            var ctx = await f.CreateAsync("auth.recovery-code-created", false, ct);
            ctx.Require(Permission.ManageSettings);
            // Besides the caller's own permission, an approver holding ManageSettings must be
            // attached. When Approver is null, the expression evaluates to null != true, so a
            // missing approval also throws approval_required.
            if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
                throw new Core.Common.DomainException("approval_required", "Kurtarma kodu oluşturma");
            // This point is reached only after both checks pass. The service returns the new plain
            // code in this response only.
            return await s.CreateCodeAsync(ctx, ct);
        }).WithSummary("Yeni yönetici kurtarma kodu (önceki geçersiz olur). Düz kod yalnız bu yanıtta; sunucuda özeti saklanır. PIN onaylı.")
            .RequireRateLimiting("auth");
    }
}
