/*
 * Registers the anonymous setup, trial and licence-check endpoints, plus the store endpoints that
 * need settings permission. All of them go through ServerLicense. Setup and trial handlers first
 * pass a gate: the request must come from the local machine, the Users table must be empty, and
 * the licence must allow the step. They then normalise the phone where one is sent and hand off to
 * ServerLicense. Only setup handlers write a security event and save. Store handlers call
 * RequirePurchasable before asking IStoreClient for a catalog or quote. ToDto flattens the current
 * licence state into the status DTO that activation responses return.
 */
using System.Net;
using System.Net.Http;
using Galvotec.Pos.Contracts.Licensing;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    /// <summary>İlk kurulum etkinleştirme (kurulum ekranı). Ret yanıtları tek tip.</summary>
    private static void MapSetupActivation(RouteGroupBuilder g)
    {
        // Key-based activation. The gate runs first, so a remote caller or a server that is
        // already set up never reaches SetupActivateAsync. The security event is added only after
        // activation returns, so a failed activation throws before anything is logged. The
        // response reports zero active terminals.
        g.MapPost("/setup/activate", async (SetupActivateRequest r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await EnsureSetupActivationAllowedAsync(license, db, http, ct);
            await license.SetupActivateAsync(r.LicenseKey, ct);
            db.AddSecurityEvent("lisans.etkinlestirildi", "License", "-", null);
            await db.SaveChangesAsync(ct);
            return ToDto(license, 0);
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("İlk kurulum: lisans anahtarıyla etkinleştirme (yalnız sunucu bilgisayarından, kurulum öncesi). Ret tek tip.");

        // Key-less claim, step one. Asks the licensing side to send a code to the licence owner
        // and returns the ClaimId that the verify step must send back.
        g.MapPost("/setup/claim/otp", async (SetupClaimOtpRequest r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await EnsureSetupActivationAllowedAsync(license, db, http, ct);
            // Normalize returns null for input it cannot accept, which becomes a validation error
            // keyed "phone" before any licence call is made.
            var phone = TrialPhone.Normalize(r.Phone);
            if (phone is null)
            {
                throw new RequestValidationException(new Dictionary<string, string[]>
                {
                    ["phone"] = ["Geçerli bir cep telefonu girin (05XX XXX XX XX)."]
                });
            }
            var res = await license.StartSetupClaimAsync(phone, ct);
            db.AddSecurityEvent("lisans.eslestirme-kod-istendi", "License", "-", null);
            await db.SaveChangesAsync(ct);
            return new SetupClaimOtpResultDto(res.ClaimId, res.ExpiresInSeconds, res.ResendAfterSeconds, res.Message);
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("İlk kurulum, anahtarsız: lisans sahibinin kayıtlı telefonuna/e-postasına kod (yanıt tek tip).");

        // Key-less claim, step two. Activation happens inside VerifySetupClaimAsync, so the
        // security event and save follow only a successful verification.
        g.MapPost("/setup/claim/verify", async (SetupClaimVerifyRequest r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await EnsureSetupActivationAllowedAsync(license, db, http, ct);
            await license.VerifySetupClaimAsync(r.ClaimId, r.Code, ct);
            db.AddSecurityEvent("lisans.eslestirildi", "License", "-", null);
            await db.SaveChangesAsync(ct);
            return ToDto(license, 0);
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("İlk kurulum, anahtarsız: kod doğrulanınca etkinleştirme (kod doğrulanmadan eşleştirme yok).");
    }

    /// <summary>Etkinleştirme, üç koşul da sağlanınca: sunucu bilgisayarı + kurulum öncesi + lisans etkinleştirmeye uygun.</summary>
    private static async Task EnsureSetupActivationAllowedAsync(ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct)
    {
        // Only a loopback or own-machine remote address passes; any other address is refused with
        // network_not_allowed.
        if (!NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
            throw new DomainException("network_not_allowed");
        // Any existing user row means setup is complete. Because this is checked on every request,
        // these endpoints close as soon as the first user exists.
        if (await db.Users.AnyAsync(ct))
            throw new DomainException("trial_unavailable", "Kurulum zaten yapılmış; lisansı Yönetim > Lisans ekranından girin.");
        // The refusal text depends on CanActivate: true means a licence is already present here,
        // false is reported as development licence mode.
        if (!license.CanSetupActivate)
            throw new DomainException("trial_unavailable",
                license.CanActivate ? "Bu bilgisayarda zaten bir lisans var." : "Geliştirme lisans modunda etkinleştirme yapılmaz.");
    }

    /// <summary>F003 — ücretsiz deneme (ÖKC kapalı).</summary>
    private static void MapTrial(RouteGroupBuilder g)
    {
        // Unlike the setup endpoints, the trial OTP and email endpoints write no security event
        // and do not save the context.
        g.MapPost("/trial/otp", async (TrialOtpRequestDto r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await EnsureTrialAllowedAsync(license, db, http, ct);
            var phone = TrialPhone.Normalize(r.Phone);
            if (phone is null)
            {
                throw new RequestValidationException(new Dictionary<string, string[]>
                {
                    ["phone"] = ["Geçerli bir cep telefonu girin (05XX XXX XX XX)."]
                });
            }
            var res = await license.SendTrialOtpAsync(phone, ct, r.WhatsAppTransferConsent);
            // The success flag comes from the challenge id: an empty Guid yields false, with the
            // licensing message passed through so the client can show why.
            return new TrialOtpResultDto(res.ChallengeId != Guid.Empty, res.ExpiresInSeconds, res.ResendAfterSeconds, res.Message, res.ChallengeId);
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("Deneme: telefon doğrulama kodu (SMS). Yalnız sunucu bilgisayarından ve kurulum öncesi.");

        g.MapPost("/trial/otp/email", async (TrialOtpEmailRequestDto r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
        {
            await EnsureTrialAllowedAsync(license, db, http, ct);
            var phone = TrialPhone.Normalize(r.Phone);
            if (phone is null)
            {
                throw new RequestValidationException(new Dictionary<string, string[]>
                {
                    ["phone"] = ["Geçerli bir cep telefonu girin (05XX XXX XX XX)."]
                });
            }
            // The e-mail route only resends a code that is already pending, so the client must
            // pass the challenge id from /trial/otp; Guid.Empty means it has none.
            if (r.ChallengeId == Guid.Empty)
            {
                throw new RequestValidationException(new Dictionary<string, string[]>
                {
                    ["challengeId"] = ["Önce telefonunuza doğrulama kodu isteyin."]
                });
            }
            // The address is trimmed before sending. When no EmailHint comes back, the reply text
            // falls back to a generic phrase for the recipient.
            var res = await license.SendTrialOtpEmailAsync(r.ChallengeId, phone, r.Email.Trim(), ct);
            return new TrialOtpEmailResultDto(res.Sent, res.EmailHint, $"Kod {res.EmailHint ?? "e-posta adresinize"} gönderildi.");
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("Deneme: bekleyen kodun aynısını e-postayla gönder (oturum başına bir kez).");

        // Deneme oluşturma sunucu bilgisayarından ve kurulum öncesi; 14 gün ÖKC kapalı.
        // The start itself is StartTrialAsync (IntegrationEndpoints.Licensing.cs): checks, sign-up and audit.
        g.MapPost("/trial/start", (TrialStartRequestDto r, ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct) =>
            StartTrialAsync(r, license, db, http, ct)).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("Ücretsiz deneme başlat: bulut deneme lisansı (ÖKC kapalı, 14 gün). İnternet yoksa trial_offline.");

        // Anonymous check: returns the licence summary (built with plan limits), whether a refresh
        // happened, and the status message.
        g.MapPost("/check", async (ServerLicense license, PlanLimitService limits, CancellationToken ct) =>
        {
            var (status, refreshed) = await license.CheckAsync(ct);
            return new LicenseCheckResultDto(Summary(license, limits), refreshed, status.Message);
        }).AllowAnonymous().RequireRateLimiting("auth")
            .WithSummary("Lisansı çevrim içi yeniler (en çok 10 sn'de bir) ve özeti döner: satın alma sonrası kilit/deneme kalkar.");
    }

    /// <summary>İdempotency anahtarı: yoksa doğrulama oturumundan türetilir.</summary>
    private static string? TrialKey(TrialStartRequestDto r)
    {
        // An explicit key wins. For example, a blank key with ChallengeId set gives "ch-" plus the
        // 32 hex digits of the id in N format (no hyphens). With neither a key nor a challenge,
        // the result is null.
        var key = OptionalText(r.IdempotencyKey);
        if (key is null && r.ChallengeId != Guid.Empty)
        {
            key = $"ch-{r.ChallengeId:N}";
        }
        return key;
    }

    /// <summary>
    /// Null, empty and whitespace-only text all become null; any other value is returned trimmed.
    /// </summary>
    private static string? OptionalText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Deneme oluşturma koşulu: sunucu bilgisayarı + kurulum öncesi + lisans durumu deneme başlatmaya uygun.
    /// </summary>
    private static async Task EnsureTrialAllowedAsync(ServerLicense license, PosDbContext db, HttpContext http, CancellationToken ct)
    {
        // Same three-step gate as setup activation, but the last step asks CanStartTrial instead
        // of CanSetupActivate.
        if (!NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
            throw new DomainException("network_not_allowed");
        // The wording here points the user to continue with a licence key, since a trial cannot
        // start after setup.
        if (await db.Users.AnyAsync(ct))
            throw new DomainException("trial_unavailable", "Kurulum zaten yapılmış; lisans anahtarınızla devam edin.");
        if (!license.CanStartTrial)
            throw new DomainException("trial_unavailable",
                license.CanActivate ? "Bu bilgisayarda zaten bir lisans var." : "Geliştirme lisans modunda deneme başlatılmaz.");
    }

    /// <summary>F006 — Store (modüller, ek modül, yenileme ve yükseltme teklifleri).</summary>
    private static void MapStore(RouteGroupBuilder g)
    {
        // Tüm Store uçları Settings.Edit yetkisi ister.
        g.MapGet("/store/modules", async (ServerLicense license, IStoreClient store, CancellationToken ct) =>
        {
            // Throws before any store call, so the catalog is never fetched for a trial or an
            // unlicensed server.
            RequirePurchasable(license);
            // RequirePurchasable has just refused trials and a missing licence, so the prices are
            // real and the list is not a trial's. A store failure throws from the client.
            var catalog = await store.GetModulesAsync(ct);
            // Catalog entries are merged with the current licence state by StoreModuleDtos to mark
            // what is already licensed.
            return new StoreModulesDto(StoreModuleDtos(catalog, license.Current), true, false, license.TrialPurchaseUrl, null);
        }).RequirePermission(Permission.ManageSettings).WithSummary("Modüller: lisanstaki açık/kapalı, açıklama ve yıllık fiyat (Store).");

        g.MapGet("/store/module-quote", async (LicensedModule module, ServerLicense license, IStoreClient store, CancellationToken ct) =>
        {
            RequirePurchasable(license);
            // The cast between the two module enums goes by numeric value, so the two enums must
            // keep matching numbers.
            return await store.GetModuleQuoteAsync((LicenseModule)module, ct);
        }).RequirePermission(Permission.ManageSettings).RequireRateLimiting("auth").WithSummary("Ek modül kıst teklifi (ana üyelik bitişine kadar) + kısa ömürlü ödeme bağlantısı.");

        // Tam yenileme: ana üyelik + tüm ek modüller tek tutar.
        g.MapGet("/store/renewal-quote", async (ServerLicense license, IStoreClient store, CancellationToken ct) =>
        {
            RequirePurchasable(license);
            return await store.GetRenewalQuoteAsync(ct);
        }).RequirePermission(Permission.ManageSettings).RequireRateLimiting("auth").WithSummary("Üyelik yenileme teklifi (ana üyelik + tüm ek modüller tek tutar).");

        // F005 — paket yükseltme: kalan sürenin fark teklifi.
        g.MapGet("/store/upgrade-quote", async (string edition, ServerLicense license, IStoreClient store, CancellationToken ct) =>
        {
            // Each quote route checks purchasability first, before validating its own parameters.
            RequirePurchasable(license);
            // Names match without case; a number with no matching edition is refused.
            if (!Enum.TryParse<Edition>(edition, true, out var target) || !Enum.IsDefined(target))
                throw new RequestValidationException(new Dictionary<string, string[]> { ["edition"] = ["Paket: Starter, Professional ya da Enterprise."] });
            return await store.GetUpgradeQuoteAsync(target, ct);
        }).RequirePermission(Permission.ManageSettings).RequireRateLimiting("auth").WithSummary("Paket yükseltme teklifi (kalan sürenin fark tutarı; bitiş tarihi aynı).");
    }

    /// <summary>Satın alma yalnız etkin, deneme olmayan lisansla yapılır.</summary>
    private static void RequirePurchasable(ServerLicense license)
    {
        // The trial check comes before the missing-licence check, so a trial always gets
        // license_trial_purchase_first rather than the no-licence message.
        var s = license.Current;
        if (s.IsTrial)
            throw new DomainException("license_trial_purchase_first");
        if (s.License is null)
            throw new DomainException("store_request_failed", "Bu bilgisayarda etkin lisans yok; önce lisans anahtarınızı girin.");
    }

    /// <summary>Lisans durumunu istemciye dönen DTO'ya dönüştürür.</summary>
    public static LicenseStatusDto ToDto(ServerLicense license, int activeTerminals, PlanUsage? usage = null)
    {
        // Fields taken from s all come from one read of Current. Mode, Rights, URLs and plan data
        // are read from the license object directly.
        var s = license.Current;
        var c = s.Capabilities;
        var lic = s.License;
        // Modules are sorted by their numeric value so the list order is stable. Trial days are
        // filled only while IsTrial. Grace days are filled only in SubscriptionGrace, as max(1,
        // DaysUntil ?? 1): 0 or null both show 1, so an active grace never displays zero. Package
        // rights are null during a trial or when Rights is null.
        return new LicenseStatusDto(license.Mode, (LicenseStateCode)s.State, s.Message,
            s.IsOperational, s.IsFullyValid, s.IsRestricted,
            new LicenseCapabilitiesDto(
                c.CanSell, c.CanCloseDay, c.CanOpenNewDay, c.CanUseFiscalDevice, c.CanManage,
                c.CanAdvancedReport, c.CanSettleOpenOrders, c.CanViewData, c.CanCloseOutWithManagerPin),
            s.Modules.OrderBy(m => (int)m)
                .Select(m => new LicensedModuleDto((LicensedModule)m, ModuleCatalog.DisplayName(m))).ToList(),
            s.Warnings, s.RefreshRecommended, lic?.Serial, lic?.TenantName,
            lic is null ? null : ModuleCatalog.DisplayName(lic.Edition), lic?.Type.ToString(),
            MaxTerminals(s), activeTerminals, lic?.ExpiresAt, lic?.LeaseExpiresAt, lic?.RefreshAfter, DateTimeOffset.UtcNow,
            SupportedModuleDtos(s),
            lic?.LicenseId,
            s.IsTrial, s.TrialEndsAt, s.IsTrial ? s.DaysUntil(s.TrialEndsAt) : null,
            // F004 — yenileme: son ödeme tarihi + grace kalan gün (en az 1).
            s.GraceEndsAt, s.State == LicenseState.SubscriptionGrace ? Math.Max(1, s.DaysUntil(s.GraceEndsAt) ?? 1) : null,
            license.TrialPurchaseUrl,
            PlanInfo(license, usage),
            FiscalLinkInfo(license),
            // Paket hakları; denemede yok.
            license.Rights is { } rights && !s.IsTrial
                ? new PackageRightsDto(rights.Desktops, rights.KitchenDisplays, rights.WaiterTerminals,
                    license.RecipeCostEnabled, rights.OwnerApps, rights.Printers, rights.FiscalDevices, rights.DeliveryChannels,
                    rights.Generation)
                : null,
            null, null,
            LicenseRenewal.For(s, license.CloudCommercial, DateTime.UtcNow));
    }
}
