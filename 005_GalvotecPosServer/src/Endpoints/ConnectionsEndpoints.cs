/*
 * Maps the HTTP API for the connections hub: fiscal device, delivery centre, loyalty service,
 * cloud backup and recovery kit, all under one route group. Read and test routes pass straight to
 * ConnectionsService or RecoveryKitService. The save, restore and kit routes first build an
 * operation context through ApprovedAsync, which requires both the requester and a separate
 * approver to hold ManageSettings, and then pass that context's user name on as the actor. Routes
 * that carry a device secret or API key also require the request to come from the server machine
 * itself.
 */
using Galvotec.Pos.Contracts.Backup;
using Galvotec.Pos.Contracts.Connections;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Fiscal.Vendors.Pavo;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Connections;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Endpoints;

// Bağlantılar merkezi. Okuma: yetki; değişiklik: yetki + PIN onayı.
public static class ConnectionsEndpoints
{
    /// <summary>
    /// Extension method on the endpoint builder. One call registers every connections route, each
    /// with its Turkish summary text for the API description.
    /// </summary>
    public static void MapConnectionsEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits validation, the PaymentProviders permission and the licence
        // exemption, so handlers that build their own context stay usable without a licence.
        var group = app.MapGroup("/api/v1/connections")
            .WithTags("Bağlantılar")
            .AddEndpointFilter<ValidationFilter>()
            .RequirePermission(Permission.ManageSettings)
            .LicenseExempt();

        // The group root returns the combined status overview. Like every read route here, it
        // builds no operation context, so only the group's filter and permission apply.
        group.MapGet("/", (ConnectionsService s, CancellationToken ct) => s.OverviewAsync(ct))
            .WithSummary("Bağlantılar özeti: ÖKC, paket servis, bulut yedek, yazıcılar (durum + ne yapmalı).");

        // ÖKC.
        group.MapGet("/fiscal", (bool? probe, ConnectionsService s, CancellationToken ct)
                => s.GetFiscalAsync(ct, probe ?? true))
            .WithSummary("ÖKC ayarı (kaynak: program/appsettings), desteklenen markalar ve durum.");
        // The approval runs before anything is saved. If it throws, the settings stay unchanged
        // and the exception leaves the handler.
        group.MapPut("/fiscal", async (UpdateFiscalSettingsRequest r, ConnectionsService s,
                    OpContextFactory f, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "connections.fiscal", "ÖKC ayarını değiştirme", ct);
                return await s.SaveFiscalAsync(r, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("ÖKC ayarını kaydet (PIN). Yeniden başlatma gerekmeden yeniden bağlanır; appsettings'i geçersiz kılar.");
        // Builds no operation context, so no approver is needed to run a connection test.
        group.MapPost("/fiscal/test", (ConnectionsService s, CancellationToken ct) => s.TestFiscalAsync(ct))
            .WithSummary("ÖKC bağlantı testi (bağlan + durum).");
        // A new PavoDiscovery is created for every request, and ScanAsync runs with its defaults
        // apart from the token. Each result is reduced to host, port and serial, and nothing is
        // stored here.
        group.MapPost("/fiscal/discover", async (CancellationToken ct) => (await new PavoDiscovery()
                    .ScanAsync(ct: ct))
                .Select(d => new FiscalDiscoveredDeviceDto(d.Host, d.Port, d.Serial)).ToList())
            .WithSummary("Yerel özel /24 ağda Pavo arama: 4567 + yan etkisiz /Ping; eşleşme ve satış isteği göndermez, hiçbir şey kaydetmez.");
        // Passes the static method group directly, so its parameters are bound by the minimal API
        // binder rather than by a lambda.
        group.MapGet("/fiscal/ports", ConnectionsService.Ports)
            .WithSummary("Sunucu bilgisayarındaki COM portları.");
        // Only reads the device's suspended sales, and needs no approval.
        group.MapGet("/fiscal/pending-sales", (ConnectionsService s, CancellationToken ct)
                => s.PendingSalesAsync(ct))
            .WithSummary("Pavo cihazındaki askıda satışlar (tanılama; salt okuma, hiçbir şey değiştirmez).");

        // Paket servis merkezi.
        group.MapGet("/delivery", (ConnectionsService s, CancellationToken ct)
                => s.GetDeliveryAsync(ct))
            .WithSummary("Paket servis merkezi bağlantısı ve platform kartları (sırlar dönmez; yalnız 'kayıtlı').");
        // The approval check comes before the network check. A remote request that carries a
        // secret therefore still needs a valid approver before it reaches the network_not_allowed
        // error.
        group.MapPut("/delivery", async (UpdateDeliveryConnectionRequest r, ConnectionsService s,
                    OpContextFactory f, HttpContext http, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "connections.delivery", "Paket servis bağlantısını değiştirme", ct);
                // Güvenlik: cihaz anahtarı değiştiriliyorsa yalnız sunucu bilgisayarından.
                if (!string.IsNullOrWhiteSpace(r.DeviceSecret) &&
                    !NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
                {
                    // Raised only when DeviceSecret has non-whitespace text and the remote address
                    // is not the local machine. A request that leaves the secret empty, for
                    // example to switch the connection on or off, is accepted from any host.
                    throw new DomainException("network_not_allowed");
                }
                return await s.SaveDeliveryAsync(r, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Paket servis merkezi: aç/kapat, cihaz kimliği, cihaz anahtarı (PIN; anahtar yalnız sunucu bilgisayarından, DPAPI).");
        // The route segment binds to the DeliveryChannel enum. A value that does not match fails
        // binding before the handler runs, so no approval is requested.
        group.MapPut("/delivery/channels/{channel}", async (DeliveryChannel channel,
                    SaveDeliveryChannelRequest r, ConnectionsService s, OpContextFactory f, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "connections.delivery-channel", "Platform bilgilerini değiştirme", ct);
                return await s.SaveChannelAsync(channel, r, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Platform bilgileri buluttaki paket servis merkezine şifreli gider (kasada saklanmaz). Boş alan mevcut değeri korur.");
        group.MapPost("/delivery/test", (ConnectionsService s, CancellationToken ct) => s.TestDeliveryAsync(ct))
            .WithSummary("Paket servis merkezi bağlantı testi.");

        // Sadakat servisi.
        group.MapGet("/loyalty", (ConnectionsService s, CancellationToken ct)
                => s.GetLoyaltyAsync(ct))
            .WithSummary("Sadakat servisi bağlantısı: modül, açık/kapalı, anahtar kayıtlı mı, servise erişim (anahtar dönmez).");
        // Follows the same order as the delivery save: approval first, then the local-machine
        // check, but only when ApiKey is non-blank.
        group.MapPut("/loyalty", async (UpdateLoyaltyConnectionRequest r, ConnectionsService s,
                    OpContextFactory f, HttpContext http, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "connections.loyalty", "Sadakat bağlantısını değiştirme", ct);
                // Güvenlik: anahtar değiştiriliyorsa yalnız sunucu bilgisayarından;
                // aç/kapat her cihazdan yapılabilir.
                if (!string.IsNullOrWhiteSpace(r.ApiKey) &&
                    !NetworkAccess.IsLocalMachine(http.Connection.RemoteIpAddress))
                {
                    // A blank ApiKey skips this check, so enabling or disabling loyalty works from
                    // any device once approved.
                    throw new DomainException("network_not_allowed");
                }
                return await s.SaveLoyaltyAsync(r, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Sadakat servisi: aç/kapat ve cihaz anahtarı (PIN; anahtar yalnız sunucu bilgisayarından, DPAPI). Yeniden başlatma gerekmez.");
        group.MapPost("/loyalty/test", (ConnectionsService s, CancellationToken ct)
                => s.TestLoyaltyAsync(ct))
            .WithSummary("Sadakat servisi bağlantı testi.");

        // Bulut yedek.
        group.MapGet("/cloud-backup", (ConnectionsService s, CancellationToken ct)
                => s.GetCloudBackupAsync(ct))
            .WithSummary("Bulut yedek: modül, son yükleme, kuyruk, anahtarların yedekte olması, kurtarma bilgileri.");
        // Builds the context directly instead of through ApprovedAsync, so no approver is checked;
        // only the requester's permission is.
        group.MapPut("/cloud-backup", async (UpdateCloudBackupRequest r, ConnectionsService s,
                    OpContextFactory f, CancellationToken ct) =>
            {
                // Onay gerekmez; yalnız yetki.
                var c = await f.CreateAsync("connections.cloud-backup", false, ct);
                // Checks again, on the operation context, the permission the group already
                // requires.
                c.Require(Permission.ManageSettings);
                // Only UploadEnabled is forwarded. What happens to it is decided inside
                // SetCloudUploadAsync.
                return await s.SetCloudUploadAsync(r.UploadEnabled, c.UserName, ct);
            })
            .WithSummary("Geriye uyum: bulut yedek standarttır (Karar 145); kapatma isteği yok sayılır, durum + bilgi döner.");
        // Logs under the operation name backup.create rather than a connections name. It needs the
        // permission but no approver.
        group.MapPost("/cloud-backup/upload-now", async (ConnectionsService s, OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("backup.create", false, ct)).Require(Permission.ManageSettings);
                // Neither the request body nor the user name is forwarded to the upload.
                return await s.UploadNowAsync(ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Şimdi yedekle ve buluta yükle.");
        // Listing runs without creating an operation context.
        group.MapGet("/cloud-backup/list", (ConnectionsService s, CancellationToken ct) => s.ListCloudAsync(ct))
            .WithSummary("Buluttaki yedekler (bu şube).");
        // Restore overwrites existing data, so it goes through ApprovedAsync. Its user name and
        // request are passed to RestoreFromCloudAsync.
        group.MapPost("/cloud-backup/restore", async (RestoreFromCloudRequest r, ConnectionsService s,
                    OpContextFactory f, CancellationToken ct) =>
            {
                // Yıkıcı (üzerine yazar) → onaylı.
                var c = await ApprovedAsync(f, "backup.restore", "Buluttan geri yükleme", ct);
                return await s.RestoreFromCloudAsync(r, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Buluttaki yedeği indirip geri yükler (PIN; parola yedeğinde başka bilgisayarda yedek parolası gerekir; veri anahtarları yedekten kurulur).");

        // Kurtarma Kiti: e-posta doğrulama + kit gönderme/gösterme.
        group.MapPost("/cloud-backup/recovery/email/start", async (RecoveryEmailStartDto r,
                    RecoveryKitService s, OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("backup.recovery-email", false, ct)).Require(Permission.ManageSettings);
                // Only the email address from the DTO is forwarded to start verification.
                return await s.StartEmailAsync(r.Email, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Kurtarma e-postasına doğrulama kodu (Store üzerinden).");
        group.MapPost("/cloud-backup/recovery/email/verify", async (RecoveryEmailVerifyDto r,
                    RecoveryKitService s, OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("backup.recovery-email", false, ct)).Require(Permission.ManageSettings);
                // Unlike the start step, the whole DTO is forwarded, so the service receives every
                // field it needs for verification.
                return await s.VerifyEmailAsync(r, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Doğrulama kodunu gir; doğrulanmış e-posta yalnız bu bilgisayarda (DPAPI) saklanır.");
        // Reuses the backup.recovery-kit operation name that the reveal route also uses. The
        // passphrase, a literal false and the approved user name are passed to SendKitAsync.
        group.MapPost("/cloud-backup/recovery/kit/email", async (RecoveryKitRequest r,
                    RecoveryKitService s, OpContextFactory f, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "backup.recovery-kit", "Kurtarma Kitini e-postayla gönderme", ct);
                return await s.SendKitAsync(r.Passphrase, false, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Kurtarma Kitini doğrulanmış e-postaya gönder (PIN + parola doğrulaması; günde en çok 3).");
        // Shares its operation name with the kit email route, but its own action text appears in
        // any approval error.
        group.MapPost("/cloud-backup/recovery/kit/reveal", async (RecoveryKitRequest r,
                    RecoveryKitService s, OpContextFactory f, CancellationToken ct) =>
            {
                var c = await ApprovedAsync(f, "backup.recovery-kit", "Kurtarma Kitini gösterme", ct);
                return await s.RevealAsync(r.Passphrase, c.UserName, ct);
            })
            .RequireRateLimiting("auth")
            .WithSummary("Yazdırılabilir Kurtarma Kiti (PIN + parola doğrulaması; yıllık doğrulama tarihi yenilenir).");
    }

    /// <summary>
    /// Shared gate for changes that need two people. It creates the context, requires
    /// ManageSettings of the requester, then requires an approver who also holds ManageSettings.
    /// For example, a manager acting alone passes the first check but fails with approval_required
    /// because Approver is null. Returning the context lets callers record c.UserName.
    /// </summary>
    private static async Task<OpContext> ApprovedAsync(OpContextFactory f, string operation,
        string action, CancellationToken ct)
    {
        var c = await f.CreateAsync(operation, false, ct);
        c.Require(Permission.ManageSettings);
        if (c.Approver is null || !c.Approver.Permissions.Contains(Permission.ManageSettings))
        {
            // The Turkish action text goes with the error code, so the failure states which change
            // needed approval.
            throw new DomainException("approval_required", action);
        }
        return c;
    }
}
