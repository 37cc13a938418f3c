using Galvotec.Pos.Contracts.Fiscal;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Contracts.Printing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Core.Domain;
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class IntegrationEndpoints
{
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

    /// <summary>
    /// URUN_ALTYAPI_ICMAL_FAZ14: ÖKC belge no/EKU'yu işlem kaydıyla yan yana basar.
    /// x/z raporu ve hatalı fiş kaydını rakamla anlatır; kopyayı asla orijinal yazmaz;
    /// EOD kuyruğu Faz 13; kapama normal kapanış kaydıdır.
    /// </summary>
    internal static async Task<FiscalStatusDto> WithDocumentInfo(
        FiscalStatusDto dto, PosDbContext db, CancellationToken ct)
    {
        if (dto.Documents is { Count: > 0 })
        {
            // Payments are loaded once for every document in a single query and indexed by Uid, so
            // the per-document loop does no further database work.
            var uids = dto.Documents.Select(d => d.PaymentUid).ToList();
            var rows = await db.PaymentTransactions
                .Where(p => uids.Contains(p.Uid))
                .Select(p => new { p.Uid, p.ExternalReference, p.IsReconciled })
                .ToListAsync(ct);
            // ToDictionary throws on a duplicate key; this relies on payment Uids being unique in
            // the table.
            var byUid = rows.ToDictionary(r => r.Uid,
                r => (r.Uid, r.ExternalReference, r.IsReconciled));
            foreach (var d in dto.Documents)
            {
                // A document whose payment row is not found is reported as not reconciled, and
                // every card field read for it comes back null.
                d.PaymentIsReconciled =
                    byUid.TryGetValue(d.PaymentUid, out var r) && r.IsReconciled;
                d.DocumentNo = ReadCardField(byUid, d.PaymentUid, "belgeno");
                d.FiscalUid = ReadCardField(byUid, d.PaymentUid, "uid");
                d.RegisterSerial = ReadCardField(byUid, d.PaymentUid, "ekuseri");
                d.ZReportNo = ReadCardField(byUid, d.PaymentUid, "zrapor");
                d.CopyOfDocumentNo = ReadCardField(byUid, d.PaymentUid, "kopyaof");
                // A document counts as a copy when its kind is "copy" in any letter case, or when
                // the card carries a source document number even if the kind says otherwise.
                d.IsCopy = string.Equals(d.FiscalDocumentKind, "copy",
                    StringComparison.OrdinalIgnoreCase) || d.CopyOfDocumentNo != null;
                // The sales total is always cleared here and never filled.
                d.SalesTotal = null;
                d.IsCancel = string.Equals(d.FiscalDocumentKind, "cancel",
                    StringComparison.OrdinalIgnoreCase);
                // For a cancel, the document's own number wins over the "iptalof" card field; the
                // card field is read only when the document number is absent.
                d.CancelOfDocumentNo = d.IsCancel
                    ? (d.DocumentNo ?? ReadCardField(byUid, d.PaymentUid, "iptalof"))
                    : null;
                d.FaultRecord = DetectFaultRecord(d, byUid);
            }
        }
        // The pending count adds end-of-day reports and fiscal reset reports whose message field
        // is still null, because both wait in the same outbox.
        dto.EodPendingOutbox = await db.EodReports.AsNoTracking().CountAsync(
            e => e.TeltonikaSms == null,
            // URUN_ALTYAPI_ICMAL_FAZ16: sıfırlama da aynı kuyruğu boşaltır.
            ct)
            + await db.FiscalResetReports.AsNoTracking().CountAsync(
                e => e.TeltonikaSms == null, ct);
        // Only approved day closures count, and the most recent by processed time is used; with
        // none, both closure fields stay null.
        var lastClosure = await db.PaymentTransactions.AsNoTracking()
            .Where(p => p.PaymentType == PaymentType.DayClosure
                        && p.Status == PaymentStatus.Approved)
            .OrderByDescending(p => p.ProcessedAt)
            .Select(p => new { p.ProcessedAt, p.ProcessedBy })
            .FirstOrDefaultAsync(ct);
        dto.LastClosureAt = lastClosure?.ProcessedAt;
        dto.LastClosureBy = lastClosure?.ProcessedBy;
        return dto;
    }

    private static string? ReadCardField(Dictionary<Guid,
        (Guid Uid, string? ExternalReference, bool IsReconciled)> byUid,
        Guid paymentUid, string key)
        => byUid.TryGetValue(paymentUid, out var r)
            ? FiscalPaymentCard.TryFromJson(r.ExternalReference, key)
            : null;

    /// <summary>
    /// URUN_ALTYAPI_ICMAL_FAZ18: yalnız rakam hatalı fiş kaydı (taraf bilgisi
    /// yok). İz kanıt kaydıdır; veriyi ÖKC'de düzeltemeyiz — personele Z
    /// yaptırma, önce destek. Hata yoksa null.
    /// </summary>
    private static string? DetectFaultRecord(FiscalStatusDocumentDto d,
        Dictionary<Guid, (Guid Uid, string? ExternalReference,
            bool IsReconciled)> byUid)
    {
        long top = 0, toplam = 0;
        // If any amount or tax field is missing or unparsable, no fault record is produced, so an
        // incomplete document never shows a fault.
        if (!TryParseAmount(d.TotalAmount, out var te)
            || !TryParseWhole(d.TaxTotalBasis, out top)
            || !TryParseWhole(d.TaxTotalTax, out var tt)
            || !TryParseWhole(d.TaxTotalTotal, out toplam)
            || !TryParseWhole(d.TaxTotalExcluded, out var ht)
            || !TryParseWhole(d.TaxTotalIncluded, out var dt))
            return null;
        // A parsed total at or beyond 1e15 is treated as unreadable rather than compared, since
        // larger doubles cannot be rounded to a long exactly.
        if (Math.Abs(te) >= 1e15) return "Hatalı fiş kaydı: toplam tutar okunamadı";
        // The tax lines must agree with each other: tax equals basis, total equals basis plus tax,
        // excluded equals basis and included equals total. For example basis 100, tax 100, total
        // 200, excluded 100, included 200 passes; any other mismatch returns the tax-line record.
        if (top != tt || toplam != top + tt || ht != top || dt != toplam)
            return "Hatalı fiş kaydı: vergi kalemleri tutmuyor";
        // AwayFromZero makes a total like 12.5 round to 13 (and -12.5 to -13) before it is
        // compared with the whole-number tax total.
        var rounded = (long)Math.Round(te, MidpointRounding.AwayFromZero);
        if (rounded != toplam) return "Hatalı fiş kaydı: toplam KDV kalemlerine eşit değil";
        var odemeler = d.PaymentModes?.Select(p => p.Amount).ToList();
        // Payment lines are only checked when at least one exists; a null or empty list is not a
        // fault. The sum is compared exactly with the unrounded total, so floating-point drift in
        // the amounts can raise this record.
        if (odemeler is { Count: > 0 } && odemeler.Sum() != te)
            return "Hatalı fiş kaydı: ödeme kalemleri tutmuyor";
        return null;
    }

    /// <summary>
    /// The invariant culture is tried before tr-TR, so "1.234" is read as one point two three four,
    /// and only strings the invariant parse rejects, such as "12,5", fall through to the
    /// comma-decimal Turkish reading.
    /// </summary>
    private static bool TryParseAmount(string? s, out double d)
        => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d)
        || double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out d);

    /// <summary>
    /// Whole values accept a plain integer first, then an invariant-culture float that is below
    /// 1e15 in magnitude, rounded with the default banker's rounding (2.5 becomes 2).
    /// </summary>
    private static bool TryParseWhole(string? s, out long v)
        => long.TryParse(s, out v) ||
           (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var td)
            && Math.Abs(td) < 1e15 && (v = (long)Math.Round(td)) == v);

    private static void MapPrinting(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/printing").WithTags("Yazdırma")
            .AddEndpointFilter<ValidationFilter>();

        group.MapGet("/settings", async (PrintingHost host, PosDbContext db,
                CupLabelSettingsStore labels, CancellationToken ct) =>
        {
            var dto = host.Settings;     // aktif yapılandırma (kanallar düzenlenebilsin)
            var lab = await labels.GetAsync(db, ct);
            return CupLabelSettingsStore.ApplyLabelKinds(dto, lab);
        }).RequirePermission(Permission.SettingsManage);

        group.MapPut("/settings",
                async (PrintingSettingsDto r, PosDbContext db,
                    OpContextFactory f, PrintingSettingsStore store,
                    PrintingHost host, CupLabelSettingsStore labels,
                    PlanLimitService plans, CancellationToken ct) =>
                {
                    var ctx = await f.CreateAsync("printing.settings", false, ct);
                    ctx.Require(Permission.SettingsManage);
                    // Kanallar bu kartta yalnız okunur: gelen kanal alanları yok sayılır,
                    // gerçek yazıcılar korunur (arayüz düzenlerse de taşramaz).
                    var current = await store.LoadAsync(db, ct);
                    // Incoming channel fields are replaced by the stored channel printers before
                    // anything else, so this endpoint cannot change which printers are assigned to
                    // channels.
                    r = PrintingSettingsMapper.KeepChannelPrinters(r, current);
                    var lab = await labels.GetAsync(db, ct);
                    // Label kinds from the cup-label store are applied before validation so the QR
                    // template check sees the same values the response will show.
                    r = CupLabelSettingsStore.ApplyLabelKinds(r, lab);
                    // Geçersiz QR şablonu kaydedilmez.
                    CupLabelSettingsStore.ValidatePrinting(
                        PrintingSettingsMapper.Normalize(r), lab);
                    // Yazıcı sayısı plan sınırını aşamaz.
                    PrinterQuota.Ensure(await store.LoadAsync(db, ct), PrintingSettingsMapper.Normalize(r),
                        plans.PrinterLimit);
                    // Saving happens only after the template and quota checks, so a request
                    // rejected by either leaves the stored settings unchanged.
                    await store.SaveAsync(db, r, ctx.Now, ctx.UserName, ct);
                    // Yeni ayarla baştan kur (kuyruk sürüyor olsa durdurup yeniden açar).
                    var saved = await store.LoadAsync(db, ct);
                    // The host is rebuilt from the settings re-read after saving, not from the
                    // request, so it runs on exactly what was stored.
                    await host.ConfigureAsync(saved, ct);
                    return host.Settings;
                })
            .RequirePermission(Permission.SettingsManage)
            .RequireLicenseCapability(LicenseCapability.Manage)
            .WithSummary("Yazıcı profilleri ve yönlendirme (kaydedilir, kuyruk yeni ayarla yeniden kurulur).");

        // At most 200 jobs are listed; a null status lists jobs in every status.
        group.MapGet("/jobs", async (PrintJobStatus? status, PrintingHost host, CancellationToken ct) =>
                (await host.Service.Queue.ListAsync(status, 200, ct)).Select(PrintingSettingsMapper.ToDto).ToList())
            .RequireAnyPermission(Permission.SettingsManage, Permission.ReportView);

        group.MapPost("/jobs/{id:guid}/retry", async (Guid id, PrintingHost host, CancellationToken ct) =>
                await host.Service.Queue.RetryNowAsync(id, ct) ? Results.NoContent() : Results.NotFound())
            .RequireAnyPermission(Permission.SettingsManage, Permission.ReportView);

        group.MapDelete("/jobs/{id:guid}", async (Guid id, PrintingHost host, CancellationToken ct) =>
                await host.Service.Queue.CancelAsync(id, ct) ? Results.NoContent() : Results.NotFound())
            .RequirePermission(Permission.SettingsManage);

        // Mutfak Paket Basımı: kişisel veri taşımayan son fiş referansları
        // (teslimat sayfası akışı ve test). Yalnız yetki; sipariş bilgisi yok.
        group.MapGet("/delivery-tickets",
                (int? take, DeliveryTicketService s, CancellationToken ct) =>
                    s.RecentAsync(take ?? 20, ct))
            .RequireAnyPermission(Permission.SettingsManage, Permission.DeliveryView)
            .WithSummary(
                "Son basılan paket fişleri (kişisel veri yok).");

        // "YENİDEN BASIM": yazdır ile aynı basıcıyı zorlar, satış/ÖKC etkilenmez.
        group.MapPost("/delivery-tickets/{orderId:guid}/reprint",
                (Guid orderId, DeliveryTicketService s, CancellationToken ct) =>
                    s.ReprintAsync(orderId, ct))
            .RequirePermission(Permission.DeliveryView)
            .WithSummary("Paket fişini \"YENİDEN BASIM\" başlığıyla basar; satışı ve ÖKC akışını değiştirmez.");

        // Durum uyarısı: "Güncel / Eski / Bekliyor" (yalnız okur).
        group.MapGet("/delivery-tickets/{orderId:guid}/status",
                (Guid orderId, DeliveryTicketService s, CancellationToken ct) =>
                    s.StatusAsync(orderId, ct))
            .RequirePermission(Permission.DeliveryView)
            .WithSummary("Basılan paket fişi güncel mi (tutar karşılaştırması).");

        // Önizleme modunda üretilen son fişler.
        group.MapGet("/previews",
                (int? take, PrintingHost host) =>
                    host.Previews(take ?? 20))
            .RequirePermission(Permission.SettingsManage)
            .WithSummary("Önizleme modunda basılan son fişlerin düz metni.");

        // Hesap fişi önizlemesi (yönetici arayüzü): satışa bağlı gerçek fiş
        // değil, örnek adisyonla gerçek üretim yolundan geçer; gerçek yazıcılara
        // ve baskı kuyruğuna ASLA dokunmaz; kaydedilmemiş fiş ayarlarını kullanır.
        group.MapPost("/bill-preview",
                (BillPreviewRequest r, IPrintGateway printer, CancellationToken ct) =>
                    printer.PreviewBillAsync(r, ct))
            .RequirePermission(Permission.SettingsManage)
            .WithSummary(
                "Hesap fişi önizlemesi (örnek adisyon, kaydedilmemiş fiş ayarlarıyla): logo, QR, genel toplam.");

        // Elle test fişi: seçilen yazıcı adına Türkçe harf testi ya da düz test basar.
        group.MapPost("/test",
                async (TestPrintRequest r, IPrintGateway printer, OpContextFactory f, CancellationToken ct) =>
                {
                    (await f.CreateAsync("printing.test", false, ct))
                        .Require(Permission.SettingsManage);
                    // Any kind other than the Turkish-letter test prints the plain test.
                    var job = r.Kind == PrintTestKind.TurkishLetters
                        ? await printer.PrintTurkishLetterTestAsync(r.PrinterName, ct)
                        : await printer.PrintTestAsync(r.PrinterName, ct);
                    return PrintingSettingsMapper.ToDto(job);
                })
            .RequirePermission(Permission.SettingsManage);

        // ---- Kurulum Yardımcısı: YALNIZ KEŞİF + DENEME FİŞİ ----
        // Yazıcı bulma salt okunurdur; ağda yalnız 9100 denenir, hiçbir şey kaydedilmez.
        group.MapPost("/scan", async (PrinterSetupService setup, OpContextFactory f,
                CancellationToken ct) =>
            {
                (await f.CreateAsync("printing.scan", false, ct))
                    .Require(Permission.SettingsManage);
                // The permission is also checked inside the operation context, on top of the
                // endpoint's permission requirement.
                return await setup.ScanAsync(ct);
            })
            .RequirePermission(Permission.SettingsManage)
            .WithSummary(
                "Windows yazıcıları ve yerel özel /24 ağda 9100: yalnız bağlantı denenir, bayt gönderilmez, hiçbir şey kaydedilmez.");

        // Kayıtlı olmayan bir fiziksel yazıcı hedefine DENEME FİŞİ: yalnız
        // Kurulum ekranındaki düğmeyle; kuyruğa girmez.
        group.MapPost("/probe", async (PrinterProbeRequest r, PrinterSetupService setup,
                OpContextFactory f, CancellationToken ct) =>
            {
                (await f.CreateAsync("printing.probe", false, ct))
                    .Require(Permission.SettingsManage);
                return await setup.ProbeAsync(r, ct);
            })
            .RequirePermission(Permission.SettingsManage)
            .WithSummary(
                "Henüz kaydedilmemiş yazıcıya deneme fişi: yalnız düğmeyle; kuyruğa girmez. Ağda yalnız özel adres ve 9100.");
    }

    // Lisans uçları: durum, aktivasyon, yenileme ve çevrimdışı aktivasyon.
    private static void MapLicense(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/license").WithTags("Lisans")
            .AddEndpointFilter<ValidationFilter>()
            // Lisans uçları lisans denetiminden muaftır.
            .LicenseExempt();
        group.MapLegalAgreements();
        group.MapGet("/status", LicenseEndpoints.Status);
        group.MapPost("/upgrade-intent", LicenseEndpoints.UpgradeIntent)
            .WithSummary("Standart'a geç: Store ödeme adresi; lisans yenilemesi hızlanır.");
        group.MapPost("/fiscal-support", LicenseEndpoints.FiscalSupport)
            .WithSummary("Lokmo Deneme: yazarkasa bağlantısı için destek iste (Merkez görevi).");
        // Activation and offline apply share the "auth" rate limit, as both accept codes that
        // could be guessed by repeated tries.
        group.MapPost("/activate", LicenseEndpoints.Activate)
            .RequireRateLimiting("auth");
        group.MapPost("/refresh", LicenseEndpoints.Refresh);

        // Çevrimdışı aktivasyon: önce challenge alınır, sonra yanıt kodu uygulanır.
        group.MapPost("/offline/challenge", LicenseEndpoints.OfflineChallenge);
        group.MapPost("/offline/apply", LicenseEndpoints.OfflineApply)
            .RequireRateLimiting("auth");
        MapTrial(group);
        MapSetupActivation(group);
        MapStore(group);
    }
}
