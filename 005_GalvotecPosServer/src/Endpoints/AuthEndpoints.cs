/*
 * Registers the minimal-API routes for sign-in, system information, audit, backups, device
 * management and device pairing. Most of the work is handed to AuthService, DevicePairing and the
 * EF Core PosDbContext. The routes callers reach before signing in (device registration, PIN
 * login, setup, system info, pairing) are anonymous, and most of them sit behind the "auth" rate
 * limiter. Device state changes follow one order: change the entity, save, clear every cached
 * session, and, for deactivation only, publish an event and drop the device's hub connections.
 * Pairing runs through one active code held by DevicePairing: an admin creates it, the new device
 * starts a session with a nonce, then completes it with a proof; the key derived during
 * verification is zeroed at the end.
 */
using System.Security.Cryptography;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Common;
using Galvotec.Pos.Contracts.Pairing;
using Galvotec.Pos.Contracts.Realtime;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DeviceKind = Galvotec.Pos.Contracts.DeviceKind;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Kimlik, sistem ve cihaz uç noktaları: kurulum, giriş ekranı kullanıcı listesi, cihaz kaydı, giriş,
/// oturum, PIN, onay, denetim kaydı, yedek, cihaz yönetimi ve eşleştirme. Kimliksiz uçlar hız sınırlamasının
/// arkasındadır.</summary>
public static class AuthEndpoints
{
    /// <summary>
    /// Every route in this group goes through the validation filter, the license exemption and the
    /// legacy permission filter, in addition to its own per-route settings.
    /// </summary>
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/v1/auth").WithTags("Kimlik").AddEndpointFilter<ValidationFilter>()
            .LicenseExempt().AddEndpointFilter<LegacyPermissionFilter>();

        g.MapPost("/devices", (RegisterDeviceRequest r, AuthService s, CancellationToken ct)
                => s.RegisterDeviceAsync(r, ct))
            .AllowAnonymous().RequireRateLimiting("auth").WithSummary("Cihaz kaydı (yönetici PIN onayıyla). Cihaz anahtarı yalnız bu yanıtta verilir.");

        // Device credentials come from the X-Device-Id and X-Device-Secret headers rather than a
        // body. A missing or non-Guid X-Device-Id header fails binding before the service runs,
        // while a missing secret reaches LoginUsersAsync as null.
        g.MapGet("/login-users", ([FromHeader(Name = "X-Device-Id")] Guid deviceId,
                 [FromHeader(Name = "X-Device-Secret")] string? secret, AuthService s, CancellationToken ct)
                => s.LoginUsersAsync(deviceId, secret, ct))
            .AllowAnonymous().RequireRateLimiting("auth").WithSummary("Giriş ekranı kullanıcı listesi (kayıtlı cihaz başlıklarıyla).");

        g.MapPost("/pin-login", (PinLoginRequest r, AuthService s, CancellationToken ct)
                => s.PinLoginAsync(r, ct))
            .AllowAnonymous().RequireRateLimiting("auth").WithSummary("PIN girişi (kayıtlı cihazdan). Kısa ömürlü JWT döner.");

        g.MapPost("/device-session", (DeviceSessionRequest r, AuthService s, CancellationToken ct)
                => s.DeviceSessionAsync(r, ct))
            .AllowAnonymous().RequireRateLimiting("auth").WithSummary(
                "KDS kullanıcısız cihaz oturumu (yalnız KitchenDisplay cihazı; token yalnız mutfak yetkisi taşır).");

        g.MapPost("/device-integrity", (DeviceIntegrityReportRequest r, AuthService s, CancellationToken ct)
                => s.ReportDeviceIntegrityAsync(r, ct))
            .AllowAnonymous().RequireRateLimiting("auth").WithSummary(
                "KT4-01: terminal başlangıç bütünlük sonucu (cihaz kimliği + anahtarı). Bütünlük/imza hatası → kısıtlı mod (Karar 069).");

        // No rate limit or summary is set here; the result is whatever MeAsync builds for the
        // current caller.
        g.MapGet("/me", (AuthService s, CancellationToken ct) => s.MeAsync(ct));

        // Changing a PIN involves guessing the old one, so it shares the "auth" limiter even
        // though the route is not marked anonymous.
        g.MapPost("/change-pin", (ChangePinRequest r, AuthService s, CancellationToken ct)
                => s.ChangePinAsync(r, ct))
            .RequireRateLimiting("auth");

        // PIN pre-check for the client's approval window; it is rate limited for the same reason
        // as change-pin.
        g.MapPost("/verify-approval", (VerifyApprovalRequest r, AuthService s, CancellationToken ct)
                => s.VerifyApprovalAsync(r, ct))
            .RequireRateLimiting("auth")
            .WithSummary("Onay PIN'i ön denetimi (istemci onay penceresi için).");
    }

    public static void MapSystemEndpoints(this IEndpointRouteBuilder app)
    {
        // The handler discards anything SetupAsync returns and answers 201 with an empty body. Any
        // failure surfaces as an exception thrown by the service.
        app.MapPost("/api/v1/setup", async (SetupRequest r, AuthService s, CancellationToken ct) =>
            { await s.SetupAsync(r, ct); return Results.StatusCode(StatusCodes.Status201Created); })
            .AllowAnonymous().RequireRateLimiting("auth").AddEndpointFilter<ValidationFilter>()
            .WithTags("Sistem").WithSummary("İlk kurulum (yalnız sunucu bilgisayarından, kullanıcı yokken).");

        var g = app.MapGroup("/api/v1/system").WithTags("Sistem")
            .AddEndpointFilter<ValidationFilter>().LicenseExempt();

        // This route is anonymous, so clients can call it before anyone signs in. It also reports
        // whether setup is still needed.
        g.MapGet("/info", async (PosDbContext db, BusinessClock clock, SettingsCache settings, CertificateProvider certs, ServerLicense license, IOptions<SecurityOptions> security, IEInvoiceProvider eInvoice, Plans.PlanLimitService limits, IFiscalGateway fiscal, CancellationToken ct) =>
        {
            // setupRequired is true exactly when no user exists. It is computed first because it
            // gates the usage refresh, the second name field and the quick-PIN check below.
            var setupRequired = !await db.Users.AnyAsync(ct);
            // Kullanım göstergesi: kurulum öncesinde veya limit kapalıyken atlanır.
            if (limits.Active && !setupRequired) await limits.UsageAsync(db, ct);

            // A settings row may not exist before setup. In that case the restaurant name is empty
            // and the business date falls back to the calendar date of clock.Now.
            var hasSettings = await db.Settings.AnyAsync(ct);
            var name = hasSettings ? (await settings.GetAsync(db, ct)).RestaurantName : string.Empty;
            var businessDate = hasSettings
                ? await clock.GetBusinessDateAsync(db, ct)
                : DateOnly.FromDateTime(clock.Now.DateTime); // ilk kurulum: henüz ayar/ilk gün yok

            // The record is positional, so the argument order must match the ServerInfoDto
            // constructor. The certificate thumbprint is sent only when HTTPS is enabled, and null
            // otherwise.
            return new ServerInfoDto(
                ServerVersion.Informational, clock.Now, businessDate,
                name, security.Value.Https.Enabled, security.Value.Https.Enabled ? certs.Thumbprint : null,
                setupRequired, IntegrationEndpoints.Summary(license, limits),
                ServerVersion.Product, ServerVersion.Commit,
                await ServerIdentity.GetAsync(db, ct),
                // İlk kurulumda (kullanıcı yok) ad henüz yok.
                setupRequired ? null : name,
                ServerIdentity.LanUrls(security.Value),
                true,
                eInvoice.IsConfigured,
                // Hızlı PIN girişi yalnız kurulum tamamlandıysa denetlenir.
                !setupRequired && await QuickPinLogin.IsEnabledAsync(db, ct),
                fiscal.DeviceIssuesEDocuments);
        }).AllowAnonymous();

        // Limited to ManageSettings holders; the result comes straight from
        // IntegrityService.VerifyAsync.
        g.MapGet("/audit/verify", (IntegrityService s, CancellationToken ct) => s.VerifyAsync(ct))
            .RequirePermission(Permission.ManageSettings).WithSummary("Denetim zinciri ve kapatılmış gün bütünlüğü.");

        // Optional entityType and entityId filters are applied only when they are not blank; the
        // two filters combine with AND.
        g.MapGet("/audit", async (int? page, int? pageSize, string? entityType, string? entityId, PosDbContext db, CancellationToken ct) =>
        {
            // The offset is (p - 1) * size. For example, page 3 with size 50 skips 100 rows and
            // takes the next 50.
            var (p, size) = Paging.Normalize(page, pageSize);
            IQueryable<Galvotec.Pos.Core.Auditing.AuditLog> query = db.AuditLogs.AsNoTracking();
            if (!string.IsNullOrWhiteSpace(entityType))
                query = query.Where(a => a.EntityType == entityType);
            if (!string.IsNullOrWhiteSpace(entityId))
                query = query.Where(a => a.EntityId == entityId);
            // The count runs on the filtered query before Skip and Take, so total covers every
            // matching row, not just this page.
            var total = await query.CountAsync(ct);
            // Rows are ordered by Sequence descending, so the newest entries come first. They are
            // mapped to AuditLogDto in memory after ToListAsync.
            var items = (await query.OrderByDescending(a => a.Sequence).Skip((p - 1) * size).Take(size)
                    .ToListAsync(ct))
                .Select(a => new AuditLogDto(a.Sequence, a.Timestamp, a.UserId, a.UserName, a.DeviceId,
                    a.ApprovedByUserId, a.Operation, a.EntityType, a.EntityId, a.Action, a.Changes)).ToList();
            return new PagedResult<AuditLogDto>(items, p, size, total);
        }).RequirePermission(Permission.ManageSettings)
          .RequireManageForWrites();

        // The OpContext check repeats ManageSettings inside the handler, on top of the route-level
        // requirement. The password is passed straight to BackupService.CreateAsync and is not
        // saved by this handler.
        g.MapPost("/backups", async (CreateBackupRequest r, BackupService s, OpContextFactory f, CancellationToken ct) =>
            { (await f.CreateAsync("system.backup", false, ct)).Require(Permission.ManageSettings); return await s.CreateAsync(r.Password, ct); })
            .RequirePermission(Permission.ManageSettings)
            .RequireRateLimiting("auth").WithSummary("Şifreli veritabanı yedeği (AES-256-GCM, parola sunucuda saklanmaz).");
    }

    public static void MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // Every device-management route below inherits the ManageSettings requirement and the
        // write restriction from this group.
        var d = app.MapGroup("/api/v1/devices").WithTags("Cihazlar").AddEndpointFilter<ValidationFilter>()
            .RequirePermission(Permission.ManageSettings).RequireManageForWrites();

        // Devices are listed by name, and each DTO is built with the current UTC time.
        d.MapGet("/", async (PosDbContext db, TimeProvider time, CancellationToken ct) =>
            (await db.Devices.AsNoTracking().OrderBy(d => d.Name).ToListAsync(ct))
                .Select(d => d.ToDto(time.GetUtcNow())).ToList());

        d.MapPost("/pairing-codes", async (PairingCodeRequest r, OpContextFactory f, AuthService auth, DevicePairing pairing, PosDbContext db, CertificateProvider certs, IOptions<SecurityOptions> security, GarsonSetupCodes garsonSetup, CancellationToken ct) =>
        {
            // The operation context is created and checked first, so an unauthorized caller causes
            // no quota check, no code and no security event.
            var ctx = await f.CreateAsync("device.pairing_code_created", false, ct);
            ctx.Require(Permission.ManageSettings);
            var kind = r?.Kind;
            // A station is kept only for KitchenDisplay and only when it is not blank, trimmed;
            // for other kinds it is null.
            var station = kind is DeviceKind.KitchenDisplay && !string.IsNullOrWhiteSpace(r?.Station) ? r!.Station!.Trim() : null;
            // A null kind counts as Desktop for the quota check, and the check runs before a code
            // exists. A quota failure therefore leaves no new code and does not replace the active
            // one.
            await auth.EnsureCanAddDeviceAsync(kind ?? DeviceKind.Desktop, ct);
            // The raw kind, possibly null, is handed to CreateCode, while the QR below uses
            // Desktop as its default.
            var (code, expiresAt) = pairing.CreateCode(ctx.UserId, kind, station);
            db.AddSecurityEvent("device.pairing_code_created", "Device", "-", new { expiresAt, kind = kind?.ToString(), station });
            await db.SaveChangesAsync(ct);
            string? thumb = security.Value.Https.Enabled ? certs.Thumbprint : null;
            var urls = ServerIdentity.LanUrls(security.Value);
            // Kurulum QR'ı yalnız HTTPS açıkken ve bir LAN adresi bulunduğunda üretilir.
            var setToken = (string?)null;
            DateTimeOffset? setAt = null;
            // Desktop, or no kind, maps to the Kasa setup app; WaiterHandheld and KitchenDisplay
            // map to Garson. Any other kind gets no setup code.
            SetupApp? setApp = kind switch
            {
                null or DeviceKind.Desktop => SetupApp.Kasa,
                DeviceKind.WaiterHandheld or DeviceKind.KitchenDisplay => SetupApp.Garson,
                _ => null
            };
            if (setApp is not null && security.Value.Https.Enabled)
            {
                // Only the first LAN address is used. With no address, setToken stays null and the
                // response carries no setup QR.
                var addr = ServerIdentity.LanAddresses().FirstOrDefault();
                if (addr is not null)
                {
                    // The setup code ties together the address, the SHA-256 of the certificate's
                    // SPKI (the certificate is created if absent) and the chosen app.
                    var (setupCode, setupExpiresAt) = garsonSetup.Create(addr, KioskWebEndpoints.SpkiSha256(certs.GetOrCreate()), setApp.Value);
                    setToken = setupCode; setAt = setupExpiresAt;
                }
            }
            // The setup QR is built only when a setup code exists, using the first LAN URL, which
            // may be null.
            return new PairingCodeResponse(code, expiresAt, urls, thumb,
                PairingProtocol.BuildQr(urls, code, thumb, kind ?? DeviceKind.Desktop, station), kind, station,
                setToken, setAt, setToken is null ? null : GarsonSetupCode.BuildQr(setToken, urls.FirstOrDefault()));
        }).WithSummary("Eşleştirme kodu (ek kasa / garson cihazı / mutfak ekranı): 6 rakam, 10 dk, tek kullanımlık, tek etkin kod (yenisi eskisini iptal eder).");

        // Etkin kodu elle iptal et; etkin kod yoksa da 204 (idempotent).
        d.MapDelete("/pairing-codes", async (OpContextFactory f, DevicePairing pairing, PosDbContext db, CancellationToken ct) =>
        {
            // The route is idempotent: whether or not a code was active, it answers 204.
            var ctx = await f.CreateAsync("device.pairing_code_cancelled", false, ct);
            ctx.Require(Permission.ManageSettings);
            // Revoke's result decides whether a security event is written and saved, so an event
            // is logged only when Revoke reports true.
            if (pairing.Revoke()) { db.AddSecurityEvent("device.pairing_code_cancelled", "Device", "-", new { }); await db.SaveChangesAsync(ct); }
            return Results.NoContent();
        }).WithSummary("Etkin eşleştirme kodunu iptal eder (kasada eşleştirme ekranı kapatıldı); etkin kod yoksa da 204.");

        var pair = app.MapGroup("/api/v1/devices/pair").WithTags("Cihazlar").AddEndpointFilter<ValidationFilter>()
            .AllowAnonymous().LicenseExempt();

        // The response carries only a fixed support flag and whether a code is active, never the
        // code or attempt counts.
        pair.MapGet("/status", (DevicePairing pairing) => new PairStatusResponse(true, pairing.HasActiveCode))
            .WithSummary("Eşleştirme kodu desteği (kod ya da sayı sızdırmaz).");

        pair.MapPost("/start", (PairStartRequest r, HttpContext http, DevicePairing pairing, CertificateProvider certs) =>
        {
            // Sertifika parmak izi yalnız HTTPS bağlantıda verilir.
            var certThumb = http.Request.IsHttps ? certs.Thumbprint ?? string.Empty : string.Empty;
            return pairing.Start(r.ClientNonce, certThumb);
        }).RequireRateLimiting("auth").WithSummary("Eşleştirme oturumu: sunucu nonce'u + sertifika parmak izi (etkin kod yoksa 409).");

        pair.MapPost("/complete", async (PairCompleteRequest r, HttpContext http, DevicePairing pairing, AuthService auth, PosDbContext db, CancellationToken ct) =>
        {
            (Guid Id, byte[] Key, string, string, string, DeviceKind? Kind, string? Station) verified;
            try
            {
                // A wrong proof throws PairingCodeInvalidException, which carries the remaining
                // attempt count.
                verified = pairing.Verify(r.PairingId, r.ClientProof, r.Kind);
            }
            catch (PairingCodeInvalidException e)
            {
                // The failed attempt is recorded with the client's IP key, the trimmed device name
                // and the remaining attempts. It is saved before the exception is rethrown
                // unchanged.
                db.AddSecurityEvent("security.device-pair-failed", "Device", "-",
                    new { ip = IpThrottle.KeyFor(http), deviceName = r.DeviceName.Trim(), e.RemainingAttempts });
                await db.SaveChangesAsync(ct);
                throw;
            }
            try
            {
                // A kind fixed on the code overrides the kind the device asked for; the request's
                // kind is used only when the code had none.
                var kind = verified.Kind ?? r.Kind;
                var registered = await auth.RegisterPairedDeviceAsync(verified.Id, r.DeviceName.Trim(), kind, IpThrottle.KeyFor(http), ct);
                // The server proof is bound to the newly registered device id, so the client can
                // check that the answer comes from the holder of the same derived key.
                var serverProof = PairingProtocol.ServerProof(verified.Key, verified.Item3, verified.Item4, verified.Item5, registered.DeviceId);
                return new PairCompleteResponse(registered.DeviceId, registered.DeviceSecret, registered.DeviceName, serverProof, kind, verified.Station);
            }
            finally
            {
                // The key is zeroed in finally, so it is cleared even when registration or proof
                // building throws.
                CryptographicOperations.ZeroMemory(verified.Key);
            }
        }).RequireRateLimiting("auth").WithSummary("Kodla türetilmiş HMAC kanıtı → cihaz kaydı + sunucu kanıtı (yanlışsa 422 + kalan deneme).");

        d.MapPut("/{id:guid}", async (Guid id, UpdateDeviceRequest r, PosDbContext db, OpContextFactory f,
            SessionCache sessions, TimeProvider time, HubConnectionRegistry hubs, PosEventPublisher events, CancellationToken ct) =>
        {
            // The context is created, but the handler checks no permission itself and relies on
            // the group's requirement.
            await f.CreateAsync("device.update", false, ct);
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("Cihaz", id);
            // The rename always applies. IsActive = false deactivates the device, but IsActive =
            // true never reactivates it here; the activate route handles that.
            device.Rename(r.Name);
            // This must be read before Deactivate changes IsActive. It marks a real
            // active-to-inactive change, so an already inactive device triggers no event and no
            // disconnect.
            bool deactivating = !r.IsActive && device.IsActive;
            if (!r.IsActive) device.Deactivate();
            await db.SaveChangesAsync(ct);
            // Cached sessions are cleared on every update, not only on deactivation.
            sessions.InvalidateAll();
            if (deactivating)
            {
                // The event and the hub abort run only after the save has succeeded.
                await events.DeviceDeactivated(new DeviceDeactivatedEvent(device.Id, time.GetUtcNow()));
                hubs.AbortDevice(device.Id);
            }
            return device.ToDto(time.GetUtcNow());
        });

        d.MapPost("/{id:guid}/unlock", async (Guid id, PosDbContext db, OpContextFactory f, TimeProvider time, CancellationToken ct) =>
        {
            await f.CreateAsync("device.unlock", false, ct);
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("Cihaz", id);
            // Unlocking needs no approver, only the group's ManageSettings requirement.
            device.Unlock();
            await db.SaveChangesAsync(ct);
            return device.ToDto(time.GetUtcNow());
        });

        // Çalınan/kaybolan terminal — pasifleştir: oturumlar geçersizleşir ve bu cihazın canlı bağlantıları
        // hemen düşer. PIN onaylı. Geri etkinleştirme lisans terminal kotasını denetler.
        d.MapPost("/{id:guid}/deactivate", async (Guid id, PosDbContext db, OpContextFactory f,
            SessionCache sessions, TimeProvider time, HubConnectionRegistry hubs, PosEventPublisher events, CancellationToken ct) =>
        {
            // Both the caller and an approver must hold ManageSettings, otherwise
            // approval_required is thrown.
            RequireApprover(await f.CreateAsync("device.deactivate", false, ct), "Cihaz pasifleştirme");
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("Cihaz", id);
            // Deactivating an inactive device changes nothing and writes no security event; the
            // current DTO is returned as it is.
            if (device.IsActive)
            {
                device.Deactivate();
                db.AddSecurityEvent("device.deactivated", nameof(Device), device.Id.ToString(), new { device.Name });
                await db.SaveChangesAsync(ct);
                sessions.InvalidateAll();
                await events.DeviceDeactivated(new DeviceDeactivatedEvent(device.Id, time.GetUtcNow()));
                hubs.AbortDevice(device.Id);
            }
            return device.ToDto(time.GetUtcNow());
        }).WithSummary("Cihazı pasifleştir (çalınan/kaybolan terminal): token'ları ve canlı bağlantısı hemen düşer. PIN onaylı.");

        d.MapPost("/{id:guid}/activate", async (Guid id, PosDbContext db, OpContextFactory f,
            SessionCache sessions, TimeProvider time, ServerLicense license, CancellationToken ct) =>
        {
            // Reactivation needs the same two-person approval as deactivation.
            RequireApprover(await f.CreateAsync("device.activate", false, ct), "Cihaz etkinleştirme");
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id, ct)
                ?? throw new NotFoundException("Cihaz", id);
            if (!device.IsActive)
            {
                var lic = license.Current.License;
                // With no license, or MaxTerminals of 0, there is no terminal cap. The count does
                // not include this device because it is still inactive: with MaxTerminals 3 and
                // three active devices, 3 >= 3 throws the quota error.
                if (lic is not null && lic.MaxTerminals > 0 && await db.Devices.CountAsync(d => d.IsActive, ct) >= lic.MaxTerminals)
                    throw AuthService.DeviceQuota(lic.MaxTerminals, null);
                // After the overall terminal cap, the per-kind quota for this device's kind is
                // checked too, before any change.
                await AuthService.EnsureDeviceKindQuotaAsync(db, license, device.Kind, ct);
                device.Activate();
                db.AddSecurityEvent("device.activated", nameof(Device), device.Id.ToString(), new { device.Name });
                await db.SaveChangesAsync(ct);
                // Sessions are cleared after activation; unlike deactivation, no event is
                // published and no connection is aborted.
                sessions.InvalidateAll();
            }
            return device.ToDto(time.GetUtcNow());
        }).WithSummary("Pasif cihazı yeniden etkinleştir (lisans terminal kotası denetlenir). PIN onaylı.");

    }

    /// <summary>Cihaz durumunu değiştiren işlemler için: işlemi yapan SettingsManage yetkisine sahip olmalı ve
    /// aynı yetkiye sahip bir onaylayıcı işlemi onaylamalı; aksi halde approval_required.</summary>
    private static void RequireApprover(OpContext ctx, string what)
    {
        // The caller is checked first, so a caller without ManageSettings fails before the
        // approver is looked at.
        ctx.Require(Permission.ManageSettings);
        // The comparison with != true treats a missing approver the same as one without
        // ManageSettings, so both lead to approval_required.
        if (ctx.Approver?.Permissions.Contains(Permission.ManageSettings) != true)
            throw new DomainException("approval_required", what);
    }
}
