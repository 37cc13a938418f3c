/*
 * Exposes the licensing, setup and module-store HTTP API as minimal-API routes registered from one
 * extension method on the web application. Routes that use OpContextFactory call CreateAsync with
 * an operation name before acting, and most then check ManageSettings on the result. Setup routes
 * allow anonymous callers but first pass a SetupGuard built from the database and the request, and
 * are rate limited. Licence state lives in the shared ServerLicense service. Most responses return
 * its DTO together with a fresh count of active devices, and price and quote requests go to
 * IStoreClient.
 */
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Contracts.Loyalty;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Delivery;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Entegrasyon / kurulum erişim + veri uçları.</summary>
public static partial class IntegrationEndpoints
{
    /// <summary>
    /// C# extension block: MapPosIntegrationEndpoints becomes callable as an instance method on
    /// WebApplication, so startup code registers every route here with one call.
    /// </summary>
    extension(WebApplication app)
    {
        public void MapPosIntegrationEndpoints()
        {
            // --- Paket sistemi ---

            app.MapGet("/api/license",
                async (ServerLicense license, PosDbContext db, PlanLimitService limits,
                    LicenseRightsService rights, CancellationToken ct) =>
                {
                    // The usage queries here and below run one after another because an EF Core
                    // DbContext does not allow concurrent operations on the same instance.
                    var active = await db.Devices.CountAsync(d => d.IsActive, ct);
                    var usage = await limits.UsageAsync(db, ct);
                    // A non-destructive `with` copy adds the rights usage to the base DTO, and
                    // adds the upgrade link only on the free plan; on paid plans UpgradeUrl is
                    // null.
                    var dto = ToDto(license, active, usage) with
                    {
                        Rights = await rights.UsageAsync(db, ct),
                        UpgradeUrl = license.IsFreePlan ? license.TrialPurchaseUrl : null,
                    };
                    // Returning the DTO lets the minimal-API pipeline serialize it as JSON with
                    // status 200.
                    return dto;
                })
             .RequirePermission(Permission.ManageSettings);

            // Records that the user wants to upgrade and hands back the purchase URL, so the
            // client can open it without a second call.
            app.MapPost("/api/license/upgrade-intent",
                async (ServerLicense license, TrialSupportRequests requests, OpContextFactory f,
                    CancellationToken ct) =>
                {
                    // The operation context is created before the intent is marked; unlike the
                    // neighbouring routes, its result is not passed to Require.
                    await f.CreateAsync("license.upgrade-intent", ct: ct);
                    requests.MarkUpgradeIntent();
                    return Results.Ok(new { purchaseUrl = license.TrialPurchaseUrl });
                })
             .ProducesProblem(StatusCodes.Status401Unauthorized);

            // A fiscal-support request is valid only on the free plan; any other plan gets the
            // validation_failed domain error, listed below as 422.
            app.MapPost("/api/license/fiscal-support",
                async (ServerLicense license, TrialSupportRequests requests, OpContextFactory f,
                    CancellationToken ct) =>
                {
                    (await f.CreateAsync("license.fiscal-support", ct: ct)).Require(Permission.ManageSettings);
                    // The plan check comes after the permission check, so a caller without rights
                    // is rejected before the plan is revealed.
                    if (!license.IsFreePlan)
                        throw new DomainException("validation_failed");
                    // RequestFiscalSupport returns the request time, which is echoed back as
                    // requestedAtUtc along with a fixed acknowledgement message.
                    return Results.Ok(new
                    {
                        requestedAtUtc = requests.RequestFiscalSupport(),
                        message = "Destek talebiniz alındı. Destek ekibimiz yazarkasa kurulumu için sizi arayacak.",
                    });
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity);

            // Online activation from a typed key. If ActivateAsync throws, control never reaches
            // SetupCompletedAsync, so a rejected key leaves setup status unchanged.
            app.MapPost("/api/license/activate",
                async (ActivateLicenseRequest r, ServerLicense license, OpContextFactory f,
                    PosDbContext db, BranchService branch, CancellationToken ct) =>
                {
                    (await f.CreateAsync("license.activate", ct: ct)).Require(Permission.ManageSettings);
                    // The activation result is discarded; the response is rebuilt from the license
                    // service's state after the call.
                    _ = await license.ActivateAsync(r.KeyText, ct);
                    await branch.SetupCompletedAsync(ct); // geçerli paket kurulumu tamamlar
                    // Devices are counted after activation so the DTO shows the current number of
                    // active devices.
                    var active = await db.Devices.CountAsync(d => d.IsActive, ct);
                    return ToDto(license, active);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity);

            // Re-syncs the licence with the online service and returns the updated state with a
            // fresh device count.
            app.MapPost("/api/license/refresh",
                async (ServerLicense license, OpContextFactory f, PosDbContext db, CancellationToken ct) =>
                {
                    (await f.CreateAsync("license.refresh", ct: ct)).Require(Permission.ManageSettings);
                    // Runs before the count so the DTO reflects the refreshed licence.
                    await license.RefreshOnlineAsync(ct);
                    var active = await db.Devices.CountAsync(d => d.IsActive, ct);
                    return ToDto(license, active);
                })
             .RequirePermission(Permission.ManageSettings);

            // First half of offline activation: builds a challenge for the requested number of
            // days, and the client carries it to another channel. The database is not touched.
            app.MapPost("/api/license/offline-challenge",
                async (OfflineChallengeRequest r, ServerLicense license, OpContextFactory f,
                    CancellationToken ct) =>
                {
                    (await f.CreateAsync("license.offline-challenge", ct: ct)).Require(Permission.ManageSettings);
                    // The challenge object is returned as-is and serialized as JSON.
                    return license.CreateOfflineChallenge(r.RequestedDays);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity);

            // Second half of offline activation: applies the response token obtained for the
            // challenge, together with the key text.
            app.MapPost("/api/license/activate-offline",
                async (ApplyOfflineResponseRequest r, ServerLicense license, OpContextFactory f,
                    PosDbContext db, CancellationToken ct) =>
                {
                    (await f.CreateAsync("license.activate-offline", ct: ct)).Require(Permission.ManageSettings);
                    // The returned value is discarded, as in online activation; the DTO is built
                    // from the service afterwards.
                    _ = await license.ApplyOfflineResponseAsync(r.Token, r.KeyText, ct);
                    var active = await db.Devices.CountAsync(d => d.IsActive, ct);
                    return ToDto(license, active);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity);

            // Mobil kurulum — şube hazır değilken, paket yönetim yetkisi olmadan çalışmalı.
            app.MapPost("/api/license/setup-activate",
                async (SetupActivateRequest r, ServerLicense license, PosDbContext db, HttpContext http,
                    CancellationToken ct) =>
                {
                    // The guard runs before any licence work, so a rejected setup call changes
                    // nothing.
                    await new SetupGuard(db, http).EnsureAllowedAsync(ct);
                    await license.SetupActivateAsync(r.KeyText, ct);
                    // The active-device count is passed as 0 rather than queried, because this
                    // route runs before normal device registration.
                    return ToDto(license, 0);
                })
             .AllowAnonymous()
             .EnableRateLimiting(AuthRateLimits.SetupPolicy)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity)
             .ProducesProblem(StatusCodes.Status409Conflict)
             .ProducesProblem(StatusCodes.Status429TooManyRequests);

            // First step of a two-step setup claim: the client sends a challenge and gets back the
            // value produced by BeginSetupClaim. It must then call the verify route with a token
            // and response.
            app.MapPost("/api/license/setup-claim/start",
                async (SetupClaimStartRequest r, ServerLicense license, PosDbContext db, HttpContext http,
                    CancellationToken ct) =>
                {
                    // The guard is checked again on each step, so a claim cannot finish once the
                    // branch no longer allows setup.
                    await new SetupGuard(db, http).EnsureAllowedAsync(ct);
                    var value = license.BeginSetupClaim(r.Challenge);
                    return Results.Ok(new SetupClaimStartResult(value));
                })
             .AllowAnonymous()
             .EnableRateLimiting(AuthRateLimits.SetupCeremonyPolicy)
             .ProducesProblem(StatusCodes.Status403Forbidden, "text/plain")
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain")
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity, "text/plain")
             .ProducesProblem(StatusCodes.Status429TooManyRequests, "text/plain");

            // Second step of the setup claim: VerifySetupClaimAsync checks the token and response
            // from the start step and, if it does not throw, the licence DTO is returned.
            app.MapPost("/api/license/setup-claim/verify",
                async (
                    SetupClaimVerifyRequest r,
                    ServerLicense license,
                    PosDbContext db,
                    HttpContext http,
                    CancellationToken ct) =>
                {
                    // Same guard as the start step, under the stricter ceremony rate-limit policy.
                    await new SetupGuard(db, http).EnsureAllowedAsync(ct);
                    await license.VerifySetupClaimAsync(r.Token, r.Response, ct);
                    return ToDto(license, 0);
                })
             .AllowAnonymous()
             .EnableRateLimiting(AuthRateLimits.SetupCeremonyPolicy)
             .ProducesProblem(StatusCodes.Status403Forbidden, "text/plain")
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain")
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity, "text/plain")
             .ProducesProblem(StatusCodes.Status429TooManyRequests, "text/plain");

            app.MapPost("/api/license/trial-start",
                async (TrialStartRequestDto r, ServerLicense license, PosDbContext db, HttpContext http,
                    CancellationToken ct) =>
                {
                    // The guard runs before the Base64 decode, so unauthorised callers never reach
                    // key parsing.
                    await new SetupGuard(db, http).EnsureAllowedAsync(ct);
                    // Convert.FromBase64String throws FormatException for malformed input before
                    // TrialStartAsync is called, so a bad key never reaches the licence service.
                    var clientPublicKey = Convert.FromBase64String(r.ClientPublicKeyBase64);
                    var result = await license.TrialStartAsync(clientPublicKey, ct);
                    return result;
                })
             .AllowAnonymous()
             .EnableRateLimiting(AuthRateLimits.SetupPolicy)
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain")
             .ProducesProblem(StatusCodes.Status429TooManyRequests, "text/plain");

            // --- Modül mağazası (4.3) ---
            // Tüm modüller + bu lisansa özel fiyatlar + ne gösterilebildiği bayrakları. Depo aşağı
            // olunca 409'a düşmeden, varlığı/fiyatı bilinmeyen her modül'ü gizler yerine tüm
            // katalogla göstermeye devam edesin diye modül listesi depodan bağımsız doldurulur.
            app.MapGet("/api/license/modules",
                async (ServerLicense license, IStoreClient store, CancellationToken ct) =>
                {
                    // The licence status is read once, so the catalog decision, the flags and the
                    // note all use the same snapshot.
                    LicenseStatus s = license.Current;
                    // The store is queried only when a licence exists and it is not a trial;
                    // otherwise catalog stays null and no network call is made.
                    StoreCatalog? catalog = s.License is not null && !s.IsTrial
                        ? await store.GetModulesAsync(ct)
                        : null;
                    // Every module in ModuleCatalog is listed, ordered by its numeric enum value,
                    // whether or not the store answered, so the client always sees the full
                    // catalog.
                    var modules = ModuleCatalog.All
                        .OrderBy(m => (int)m)
                        .Select(m =>
                        {
                            var id = (int)m;
                            // With no catalog, known is null, so the module is listed with a null
                            // amount and with the result of normalizing a null currency.
                            var known = catalog?.GetPrice(id);
                            return new StoreModuleDto(
                                m,
                                ModuleCatalog.DisplayName(m),
                                ModuleCatalog.Tier(m),
                                CurrencyRules.Normalize(known?.Currency),
                                known?.Amount
                            );
                        })
                        .ToList();

                    // The trial message wins over the store message: a trial has a null catalog
                    // but gets the purchase notice, not the store-unreachable notice.
                    string? note = s.IsTrial
                        ? "Deneme sürümünde modül satın alınamaz; önce paketinizi satın alın."
                        : catalog is null
                          ? "Mağazaya ulaşılamadı; fiyatlar gösterilemiyor."
                          : null;
                    // The second flag is true only when a catalog was fetched, which tells the
                    // client whether the prices can be shown.
                    return new StoreModulesDto(
                        modules,
                        catalog is not null,
                        s.IsTrial,
                        license.TrialPurchaseUrl,
                        note
                    );
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status401Unauthorized);

            // Tek bir modül için bu lisansa özel teklif.
            app.MapPost("/api/license/modules/{module}/quote",
                async (LicensedModule module, ServerLicense license, IStoreClient store,
                    CancellationToken ct) =>
                {
                    // RequirePurchasable runs before any store call, so quotes are never requested
                    // for licences it rejects.
                    RequirePurchasable(license);
                    return await store.GetModuleQuoteAsync(module, ct);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status401Unauthorized)
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain"); // depoya ulaşılamadı

            // Yenileme teklifi.
            app.MapPost("/api/license/renewal/quote",
                async (ServerLicense license, IStoreClient store, CancellationToken ct) =>
                {
                    // Same purchasability check as the module quote; only then is the renewal
                    // price asked for.
                    RequirePurchasable(license);
                    return await store.GetRenewalQuoteAsync(ct);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status401Unauthorized)
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain");

            // ASP.NET Core routing prefers literal segments to parameters whatever the
            // registration order, so /api/license/renewal/quote goes to the renewal route, not
            // here with edition "renewal".
            app.MapPost("/api/license/{edition}/quote",
                async (string edition, ServerLicense license, IStoreClient store,
                    CancellationToken ct) =>
                {
                    // The edition string is passed to the store as given; only the purchasability
                    // check comes first.
                    RequirePurchasable(license);
                    return await store.GetQuoteAsync(edition, ct);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status401Unauthorized)
             .ProducesProblem(StatusCodes.Status409Conflict, "text/plain");

            // Anahtar ham gövde olarak gelir; imza doğrulanmadan etkinleştirilmez.
            app.MapPut("/api/license/key",
                async (
                    HttpRequest req,
                    ServerLicense license,
                    OpContextFactory f,
                    PosDbContext db,
                    BranchService branch,
                    CancellationToken ct
                ) =>
                {
                    (await f.CreateAsync("license.key", ct: ct)).Require(Permission.ManageSettings);
                    // 64 * 1024 is only the starting capacity; MemoryStream grows past it, so
                    // larger bodies are still read in full.
                    using var ms = new MemoryStream(64 * 1024);
                    await req.Body.CopyToAsync(ms, ct);
                    var raw = ms.ToArray();
                    // An empty body is rejected as validation_failed before any signature check.
                    if (raw.Length == 0)
                        throw new DomainException("validation_failed");
                    _ = license.VerifyKeyOnly(raw); // geçersiz imzada DB'ye dokunulmaz ("bozuk gelirse eski kalır")
                    // Activation runs only if VerifyKeyOnly did not throw, and setup is marked
                    // complete only after activation succeeds.
                    _ = await license.ActivateAsync(raw, ct);
                    await branch.SetupCompletedAsync(ct);
                    // Devices are counted last so the response reflects the newly applied key.
                    var active = await db.Devices.CountAsync(d => d.IsActive, ct);
                    return ToDto(license, active);
                })
             .RequirePermission(Permission.ManageSettings)
             .ProducesProblem(StatusCodes.Status422UnprocessableEntity);
        }
    }
}
