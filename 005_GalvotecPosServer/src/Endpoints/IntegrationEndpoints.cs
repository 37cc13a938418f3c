/*
 * Registers the server's integration HTTP routes (fiscal, printing, cup labels, licensing,
 * delivery, loyalty, secrets and connections) from one extension method. Printing routes share one
 * group with a validation filter, and each route declares its own permission rules. Saving
 * printing settings follows a fixed path: keep the stored channel printers, overlay the label
 * kinds, validate, check the plan's printer quota, persist, reload, and then rebuild the print
 * host from the stored copy. License routes are exempt from the license check, so an unlicensed
 * install can still activate, and the activation routes are rate limited.
 */
using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
    /// <summary>
    /// Single entry point for all integration routes; only the fiscal and delivery mappers receive
    /// the host environment.
    /// </summary>
    public static void MapIntegrationEndpoints(
        this IEndpointRouteBuilder app, IHostEnvironment environment)
    {
        MapFiscal(app, environment);
        FiscalCancelEndpoints.MapFiscalCancelEndpoints(app);
        MapPrinting(app);
        CupLabelEndpoints.MapCupLabelEndpoints(app);
        MapLicense(app);
        MapDelivery(app, environment);
        MapLoyalty(app);
        MapSecrets(app);
        ConnectionsEndpoints.MapConnectionsEndpoints(app);
    }

    private static void MapPrinting(IEndpointRouteBuilder app)
    {
        // Every route below inherits the /api/v1/printing prefix and the validation filter, but
        // permissions are set per route.
        var group = app.MapGroup("/api/v1/printing").WithTags("Yazdırma")
            .AddEndpointFilter<ValidationFilter>();

        group.MapGet("/settings", async (PrintingHost host, PosDbContext db,
                CupLabelSettingsStore labels, CancellationToken ct) =>
        {
            // Reads the host's live in-memory configuration, not a fresh database load, so the
            // response shows what the queue is actually running with.
            var dto = host.Settings;     // aktif yapılandırma (kanallar düzenlenebilsin)
            // Label kinds are kept in the cup-label store and merged into the response, so the
            // client sees them alongside the printer profiles.
            var lab = await labels.GetAsync(db, ct);
            return CupLabelSettingsStore.ApplyLabelKinds(dto, lab);
        }).RequirePermission(Permission.ManageSettings);

        group.MapPut("/settings",
                async (PrintingSettingsDto r, PosDbContext db,
                    OpContextFactory f, PrintingSettingsStore store,
                    PrintingHost host, CupLabelSettingsStore labels,
                    PlanLimitService plans, CancellationToken ct) =>
                {
                    // The operation context supplies the timestamp and user name stored with the
                    // save, and it repeats the permission check inside the handler on top of the
                    // endpoint filter.
                    var ctx = await f.CreateAsync("printing.settings", false, ct);
                    ctx.Require(Permission.ManageSettings);
                    // Kanallar bu kartta yalnız okunur: gelen kanal alanları yok sayılır,
                    // gerçek yazıcılar korunur (arayüz düzenlerse de taşramaz).
                    var current = await store.LoadAsync(db, ct);
                    // Channel printer fields from the request are replaced with the stored ones,
                    // so an edited payload cannot change real printer assignments through this
                    // route.
                    r = PrintingSettingsMapper.KeepChannelPrinters(r, current);
                    // Label kinds also come from the cup-label store and not from the request, and
                    // the QR-template validation below is checked against them.
                    var lab = await labels.GetAsync(db, ct);
                    // Validation and the quota check return nothing, so they can only reject a
                    // request by throwing, which happens before SaveAsync and leaves the stored
                    // settings unchanged.
                    r = CupLabelSettingsStore.ApplyLabelKinds(r, lab);
                    // Geçersiz QR şablonu kaydedilmez.
                    CupLabelSettingsStore.ValidatePrinting(
                        PrintingSettingsMapper.Normalize(r), lab);
                    // Yazıcı sayısı plan sınırını aşamaz.
                    PrinterQuota.Ensure(await store.LoadAsync(db, ct), PrintingSettingsMapper.Normalize(r),
                        plans.PrinterLimit);
                    // The quota check above loads the stored settings again before this write, so
                    // it compares the old printer set with the normalized new one.
                    await store.SaveAsync(db, r, ctx.Now, ctx.UserName, ct);
                    // Yeni ayarla baştan kur (kuyruk sürüyor olsa durdurup yeniden açar).
                    var saved = await store.LoadAsync(db, ct);
                    // The host is configured from the reloaded stored copy rather than the request
                    // object, so the running queue matches exactly what was persisted.
                    await host.ConfigureAsync(saved, ct);
                    // Returns the host's settings after reconfiguration, which are the same shape
                    // that GET /settings reads.
                    return host.Settings;
                })
            .RequirePermission(Permission.ManageSettings)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .WithSummary("Yazıcı profilleri ve yönlendirme (kaydedilir, kuyruk yeni ayarla yeniden kurulur).");

        // The whole job list is fetched from the queue and then cut to its first 200 entries; the
        // optional status is passed straight to the queue as a filter.
        group.MapGet("/jobs", async (PrintJobStatus? status, PrintingHost host, CancellationToken ct) =>
                (await host.Service.Queue.GetJobsAsync(status, ct)).Take(200).Select(PrintingSettingsMapper.ToDto).ToList())
            .RequireAnyPermission(Permission.ManageSettings, Permission.ViewReports);

        // The queue's boolean result maps to 204 when the job was retried and 404 otherwise;
        // report viewers may also retry.
        group.MapPost("/jobs/{id:guid}/retry", async (Guid id, PrintingHost host, CancellationToken ct) =>
                await host.Service.Queue.RetryNowAsync(id, ct) ? Results.NoContent() : Results.NotFound())
            .RequireAnyPermission(Permission.ManageSettings, Permission.ViewReports);

        // Cancelling is limited to ManageSettings, unlike retry and listing, which also accept
        // ViewReports.
        group.MapDelete("/jobs/{id:guid}", async (Guid id, PrintingHost host, CancellationToken ct) =>
                await host.Service.Queue.CancelAsync(id, ct) ? Results.NoContent() : Results.NotFound())
            .RequirePermission(Permission.ManageSettings);

        // Mutfak Paket Basımı: kişisel veri taşımayan son fiş referansları
        // (teslimat sayfası akışı ve test). Yalnız yetki; sipariş bilgisi yok.
        group.MapGet("/delivery-tickets",
                (int? take, DeliveryTicketService s, CancellationToken ct) =>
                    s.RecentAsync(take ?? 20, ct))
            .RequireAnyPermission(Permission.ManageSettings, Permission.OrderCreate)
            .WithSummary(
                "Son basılan paket fişleri (kişisel veri yok).");

        // "YENİDEN BASIM": yazdır ile aynı basıcıyı zorlar, satış/ÖKC etkilenmez.
        group.MapPost("/delivery-tickets/{orderId:guid}/reprint",
                (Guid orderId, DeliveryTicketService s, CancellationToken ct) =>
                    s.ReprintAsync(orderId, ct))
            .RequirePermission(Permission.OrderCreate)
            .WithSummary("Paket fişini \"YENİDEN BASIM\" başlığıyla basar; satışı ve ÖKC akışını değiştirmez.");

        // Durum uyarısı: "Güncel / Eski / Bekliyor" (yalnız okur).
        group.MapGet("/delivery-tickets/{orderId:guid}/status",
                (Guid orderId, DeliveryTicketService s, CancellationToken ct) =>
                    s.StatusAsync(orderId, ct))
            .RequirePermission(Permission.OrderCreate)
            .WithSummary("Basılan paket fişi güncel mi (tutar karşılaştırması).");

        // Önizleme modunda üretilen son fişler.
        group.MapGet("/previews",
                (int? take, PrintingHost host) =>
                    host.Previews(take ?? 20))
            .RequirePermission(Permission.ManageSettings)
            .WithSummary("Önizleme modunda basılan son fişlerin düz metni.");

        // Hesap fişi önizlemesi (yönetici arayüzü): satışa bağlı gerçek fiş
        // değil, örnek adisyonla gerçek üretim yolundan geçer; gerçek yazıcılara
        // ve baskı kuyruğuna ASLA dokunmaz; kaydedilmemiş fiş ayarlarını kullanır.
        group.MapPost("/bill-preview",
                (BillPreviewRequest r, IPrintGateway printer, CancellationToken ct) =>
                    printer.PreviewBillAsync(r, ct))
            .RequirePermission(Permission.ManageSettings)
            .WithSummary(
                "Hesap fişi önizlemesi (örnek adisyon, kaydedilmemiş fiş ayarlarıyla): logo, QR, genel toplam.");

        // Elle test fişi: seçilen yazıcı adına Türkçe harf testi ya da düz test basar.
        group.MapPost("/test",
                async (TestPrintRequest r, IPrintGateway printer, OpContextFactory f, CancellationToken ct) =>
                {
                    (await f.CreateAsync("printing.test", false, ct))
                        .Require(Permission.ManageSettings);
                    // Only the TurkishLetters kind prints the letter test; any other kind value
                    // falls through to the plain test print.
                    var job = r.Kind == PrintTestKind.TurkishLetters
                        ? await printer.PrintTurkishLetterTestAsync(r.PrinterName, ct)
                        : await printer.PrintTestAsync(r.PrinterName, ct);
                    // The returned job uses the same DTO mapping as the /jobs list, so the client
                    // can follow it there.
                    return PrintingSettingsMapper.ToDto(job);
                })
            .RequirePermission(Permission.ManageSettings);

        // ---- Kurulum Yardımcısı: YALNIZ KEŞİF + DENEME FİŞİ ----
        // Yazıcı bulma salt okunurdur; ağda yalnız 9100 denenir, hiçbir şey kaydedilmez.
        group.MapPost("/scan", async (PrinterSetupService setup, OpContextFactory f,
                CancellationToken ct) =>
            {
                (await f.CreateAsync("printing.scan", false, ct))
                    .Require(Permission.ManageSettings);
                // The scan runs only after the in-handler permission check passes; the scan result
                // is returned to the client as it is.
                return await setup.ScanAsync(ct);
            })
            .RequirePermission(Permission.ManageSettings)
            .WithSummary(
                "Windows yazıcıları ve yerel özel /24 ağda 9100: yalnız bağlantı denenir, bayt gönderilmez, hiçbir şey kaydedilmez.");

        // Kayıtlı olmayan bir fiziksel yazıcı hedefine DENEME FİŞİ: yalnız
        // Kurulum ekranındaki düğmeyle; kuyruğa girmez.
        group.MapPost("/probe", async (PrinterProbeRequest r, PrinterSetupService setup,
                OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("printing.probe", false, ct))
                    .Require(Permission.ManageSettings);
                // The probe request goes straight to the setup service, and its result is what the
                // setup screen receives.
                return await setup.ProbeAsync(r, ct);
            })
            .RequirePermission(Permission.ManageSettings)
            .WithSummary(
                "Henüz kaydedilmemiş yazıcıya deneme fişi: yalnız düğmeyle; kuyruğa girmez. Ağda yalnız özel adres ve 9100.");
    }

    // Lisans uçları: durum, aktivasyon, yenileme ve çevrimdışı aktivasyon.
    private static void MapLicense(IEndpointRouteBuilder app)
    {
        // The exemption lets these routes answer even when the license check would block other
        // routes, which activation needs.
        var group = app.MapGroup("/api/v1/license").WithTags("Lisans")
            .AddEndpointFilter<ValidationFilter>()
            // Lisans uçları lisans denetiminden muaftır.
            .LicenseExempt();
        // Legal agreement routes are attached to this group, so they share its prefix, validation
        // filter and license exemption.
        group.MapLegalAgreements();
        group.MapGet("/status", LicenseEndpoints.Status);
        group.MapPost("/upgrade-intent", LicenseEndpoints.UpgradeIntent)
            .WithSummary("Standart'a geç: Store ödeme adresi; lisans yenilemesi hızlanır.");
        group.MapPost("/fiscal-support", LicenseEndpoints.FiscalSupport)
            .WithSummary("Lokmo Deneme: yazarkasa bağlantısı için destek iste (Merkez görevi).");
        // Activation uses the "auth" rate-limit policy, the same one as offline apply, because
        // both accept codes from the client.
        group.MapPost("/activate", LicenseEndpoints.Activate)
            .RequireRateLimiting("auth");
        // Refresh and the offline challenge carry no rate limit in this mapping.
        group.MapPost("/refresh", LicenseEndpoints.Refresh);

        // Çevrimdışı aktivasyon: önce challenge alınır, sonra yanıt kodu uygulanır.
        group.MapPost("/offline/challenge", LicenseEndpoints.OfflineChallenge);
        // Offline apply expects the response code produced from a challenge issued by the route
        // above.
        group.MapPost("/offline/apply", LicenseEndpoints.OfflineApply)
            .RequireRateLimiting("auth");
        // Trial, setup-activation and store routes are mapped onto the same group, so they inherit
        // the prefix, validation and license exemption.
        MapTrial(group);
        MapSetupActivation(group);
        MapStore(group);
    }
}
