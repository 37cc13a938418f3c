/*
 * Maps the purchasing assistant's HTTP API under /api/v1/purchasing: stock insight and reorder
 * suggestions, purchase order drafts with their lifecycle routes, and assistant settings. Every
 * route sits in one group, so the validation filter and the OwnerApp license module requirement
 * set on that group reach all of them, and each route also requires the StockManage permission.
 * Handlers hold no logic of their own: each passes its route, query and body values straight to
 * PurchasingService, which is resolved from dependency injection for each request.
 */
using Galvotec.Pos.Contracts.Purchasing;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Purchasing;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Endpoints;

public static class PurchasingEndpoints
{
    /// <summary>
    /// Extension on the route builder, so the host registers all of these routes with one call; the
    /// group and subgroup prefixes combine, so a drafts route becomes
    /// /api/v1/purchasing/drafts/{id}.
    /// </summary>
    public static void MapPurchasingEndpoints(this IEndpointRouteBuilder app)
    {
        // Satın Alma Asistanı: lisans modülü gerektirir
        var group = app.MapGroup("/api/v1/purchasing")
            .WithTags("Satın Alma Asistanı")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.OwnerApp);

        // ---- GERÇEK ZAMANLI GÖRÜNÜM ----
        group.MapGet("/items/{id:guid}/insight",
            (Guid id, int? days, PurchasingService s, CancellationToken ct) => s.InsightAsync(id, days, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Ürün kartı: son alımlar, 15/30 gün tüketim, günlük seri, alım ritmi, bitiş tahmini, öneri + gerekçe.");

        // All four filters are optional query values; only includeAll is defaulted here, where a
        // missing value becomes false, while null supplier, warehouse and horizon values are
        // passed to the service unchanged.
        group.MapGet("/suggestions",
            (Guid? supplierId, Guid? warehouseId, int? horizonDays, bool? includeAll, PurchasingService s, CancellationToken ct) =>
                s.SuggestionsAsync(supplierId, warehouseId, horizonDays, includeAll ?? false, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Günlük öneri listesi (tedarikçiye göre gruplu; tahmini tutar son alım fiyatından, KDV hariç).");

        // A missing top query value becomes 10, so GET /summary returns the same result as GET
        // /summary?top=10.
        group.MapGet("/summary",
            (int? top, PurchasingService s, CancellationToken ct) => s.SummaryAsync(top ?? 10, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Kısa özet (ilk N kalem + toplam tahmini tutar) — patron uygulaması / gün kapanışı için.");

        // ---- TASLAK SİPARİŞ FİŞLERİ ----
        group.MapPost("/suggestions/to-draft",
            async (CreatePurchaseDraftsRequest r, PurchasingService s, CancellationToken ct) =>
            {
                // Idempotency filter on this route wraps the handler, so a repeated request is
                // handled by that filter before drafts are created again.
                var created = await s.CreateDraftsAsync(r, ct);
                // Returns 201 with the Location header pointing at the drafts list rather than at
                // a single draft, because one request can create several drafts.
                return Results.Created("/api/v1/purchasing/drafts", created);
            })
            .RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Seçili önerilerden taslak alım belgesi (tedarikçi başına bir taslak; işlenmez).");

        // Nested group inherits the parent group's filters and license requirement, so these
        // routes need no repeated setup.
        var drafts = group.MapGroup("/drafts");
        drafts.MapGet("/",
            (PurchaseDraftStatus? status, PurchasingService s, CancellationToken ct) => s.ListDraftsAsync(status, ct))
            .RequirePermission(Permission.StockManage);
        // The guid route constraint means a non-GUID id does not match this route and returns 404
        // instead of reaching the service.
        drafts.MapGet("/{id:guid}",
            (Guid id, PurchasingService s, CancellationToken ct) => s.GetDraftAsync(id, ct))
            .RequirePermission(Permission.StockManage);
        drafts.MapPut("/{id:guid}",
            (Guid id, UpdatePurchaseDraftRequest r, PurchasingService s, CancellationToken ct) => s.UpdateDraftAsync(id, r, ct))
            .RequirePermission(Permission.StockManage);
        // Posting turns the draft into a purchase document that changes stock and cost, so the
        // idempotency filter also guards this route against duplicate submissions.
        drafts.MapPost("/{id:guid}/post",
            (Guid id, PostPurchaseDraftRequest r, PurchasingService s, CancellationToken ct) => s.PostDraftAsync(id, r, ct))
            .RequirePermission(Permission.StockManage)
            .AddEndpointFilter<IdempotencyFilter>()
            .WithSummary("Sipariş fişini (Taslak/Gönderildi/Teslim alındı) mevcut alım belgesi akışıyla işler (ALM belgesi; stok ve ortalama maliyet güncellenir).");

        // ---- SİPARİŞ FİŞİ YAŞAM DÖNGÜSÜ (Taslak → Gönderildi → Teslim alındı; sistem tedarikçiye otomatik bir şey göndermez) ----
        drafts.MapPost("/{id:guid}/send",
            (Guid id, PurchasingService s, CancellationToken ct) => s.SendDraftAsync(id, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Sipariş fişini 'Gönderildi' işaretler (elle; sistem tedarikçiye hiçbir şey göndermez). Satırlar kilitlenir.");
        drafts.MapPost("/{id:guid}/receive",
            (Guid id, PurchasingService s, CancellationToken ct) => s.ReceiveDraftAsync(id, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Gönderildi → Teslim alındı (miktar/fiyat düzeltilip alım belgesine dönüştürülebilir).");
        // Revert is a plain POST with no body; the service chooses the previous state from the
        // draft's current status.
        drafts.MapPost("/{id:guid}/revert",
            (Guid id, PurchasingService s, CancellationToken ct) => s.RevertDraftAsync(id, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Bir önceki duruma geri al: Gönderildi → Taslak, Teslim alındı → Gönderildi.");
        // Unlike the other lifecycle routes, cancel reads a request body, which is passed to the
        // service together with the id.
        drafts.MapPost("/{id:guid}/cancel",
            (Guid id, CancelPurchaseDraftRequest r, PurchasingService s, CancellationToken ct) => s.CancelDraftAsync(id, r, ct))
            .RequirePermission(Permission.StockManage);

        // ---- AYARLAR ----
        var settings = group.MapGroup("/settings").RequireManageForWrites();
        settings.MapGet("/",
            (PurchasingService s, CancellationToken ct) => s.GetSettingsAsync(ct))
            .RequirePermission(Permission.StockManage);
        // The settings group applies RequireManageForWrites to both the GET and PUT routes, and
        // this route additionally requires StockManage.
        settings.MapPut("/",
            (PurchaseAssistantSettingsRequest r, PurchasingService s, CancellationToken ct) => s.SaveSettingsAsync(r, ct))
            .RequirePermission(Permission.StockManage)
            .WithSummary("Öneri ayarları: teslim süresi, güven (hizmet) düzeyi, kapsama varsayılanı.");
    }
}
