/*
 * Maps the promotion engine's HTTP routes onto two route groups. The first manages promotion
 * definitions, settings, coupons, reports and the central package import; the second is scoped to
 * one order, for coupons, staff and member discounts, and for removing or restoring promotions.
 * Each handler is a thin lambda that gets PromotionService from dependency injection and passes it
 * route values, the bound body and the request CancellationToken. Both groups run ValidationFilter
 * and require the Promotions license module, and each route adds its own permission check; write
 * routes on the definitions group also chain RequireManageForWrites.
 */
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Promotions;
using Galvotec.Pos.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Kampanya motoru HTTP yüzeyi. Tanım yönetimi + adisyon atama/çıkarma.
/// LicenseModule.Promotions; puan kısmı ayrıca LoyaltyPro. Yazma uçlarında
/// lisans yönetim-yazma kapısı.
/// </summary>
public static class PromotionEndpoints
{
    /// <summary>
    /// Creates the order group from app, not from group, so it inherits none of the definitions
    /// group's prefix, filter or license requirement and repeats them itself.
    /// </summary>
    public static void MapPromotionEndpoints(this IEndpointRouteBuilder app)
    {
        // The tag, ValidationFilter and license requirement set here apply to every route mapped
        // on group below; each route then adds its own permission requirements.
        var group = app.MapGroup("/api/v1/promotions")
            .WithTags("Kampanyalar")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Promotions);

        group.MapGet("/templates", (PromotionService s) => s.Templates())
            .RequirePermission(Permission.ManageCampaigns);

        // includeArchived binds from the query string and is null when absent, which becomes
        // false, so archived definitions are hidden unless the caller sends ?includeArchived=true.
        group.MapGet("/", (bool? includeArchived, PromotionService s, CancellationToken ct) => s.ListAsync(includeArchived ?? false, ct))
            .RequireAnyPermission(Permission.ManageCampaigns, Permission.ViewReports);

        // The :guid constraint means a non-GUID id fails route matching, so such a request never
        // reaches this handler.
        group.MapGet("/{id:guid}", (Guid id, PromotionService s, CancellationToken ct) => s.GetAsync(id, ct))
            .RequireAnyPermission(Permission.ManageCampaigns, Permission.ViewReports);

        group.MapPost("/", async (PromotionDefinitionDto r, PromotionService s, CancellationToken ct) =>
        {
            var created = await s.CreateAsync(r, ct);
            // Builds the Location header from the Id of the object the service returned, not from
            // the request body, and answers 201 with that object as the body.
            return Results.Created($"/api/v1/promotions/{created.Id}", created);
        }).RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        // Only mutating routes in this group chain RequireManageForWrites after the permission
        // check; read routes leave it out.
        group.MapPut("/{id:guid}", (Guid id, PromotionDefinitionDto r, PromotionService s, CancellationToken ct) =>
            s.UpdateAsync(id, r, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        group.MapDelete("/{id:guid}", async (Guid id, PromotionService s, CancellationToken ct) =>
        {
            // The handler ignores any value from ArchiveAsync and always answers 204 with no body
            // once the call completes.
            await s.ArchiveAsync(id, ct);
            return Results.NoContent();
        }).RequirePermission(Permission.ManageCampaigns).RequireManageForWrites()
          .WithSummary("Arşivler (kapanmış adisyonların raporu korunur).");

        // Activate and deactivate share SetActiveAsync and differ only in the boolean they pass.
        group.MapPost("/{id:guid}/activate", (Guid id, PromotionService s, CancellationToken ct) => s.SetActiveAsync(id, true, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        group.MapPost("/{id:guid}/deactivate", (Guid id, PromotionService s, CancellationToken ct) => s.SetActiveAsync(id, false, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        group.MapPost("/{id:guid}/copy", (Guid id, PromotionService s, CancellationToken ct) => s.CopyAsync(id, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        // Reading settings accepts only ManageCampaigns, unlike the definition reads above, which
        // also accept ViewReports.
        group.MapGet("/settings", (PromotionService s, CancellationToken ct) => s.GetSettingsAsync(ct))
            .RequirePermission(Permission.ManageCampaigns);
        group.MapPut("/settings", (PromotionSettingsDto r, PromotionService s, CancellationToken ct) => s.UpdateSettingsAsync(r, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();

        // Önizleme + rapor. Önizleme yalnız okuma (hesap/fiş), bu yüzden Apply de yetkidir.
        group.MapPost("/preview", (PromotionPreviewRequest r, PromotionService s, CancellationToken ct) => s.PreviewAsync(r, ct))
            .RequireAnyPermission(Permission.ManageCampaigns, Permission.ManageCampaigns)
            .WithSummary("Bu sepete hangi kampanyalar uygulanır (taslak kuralla da) + ÖKC fiş önizlemesi; hiçbir şey yazılmaz.");

        // from and to are optional DateOnly query values; each may be null and is passed through
        // unchanged, so the service decides what an open range means.
        group.MapGet("/report", (DateOnly? from, DateOnly? to, PromotionService s, CancellationToken ct) => s.ReportAsync(from, to, ct))
            .RequireAnyPermission(Permission.ManageCampaigns, Permission.ViewReports);

        // Kupon doğrulama: kasaiçi. Apply varsa ViewPromotions şart değil.
        group.MapPost("/coupons/validate", (CouponValidateRequest r, PromotionService s, CancellationToken ct) =>
            s.ValidateCouponAsync(r.Code, ct))
            .RequireAnyPermission(Permission.ManageCampaigns, Permission.ManageCampaigns);

        // Kupon kodları: liste + toplu üretim + CSV.
        group.MapGet("/{id:guid}/coupons", (Guid id, PromotionService s, CancellationToken ct) => s.ListCouponsAsync(id, ct))
            .RequirePermission(Permission.ManageCampaigns);
        // The promotion id comes from the route and the generation options from the
        // GenerateCouponsRequest body; both go to the service together.
        group.MapPost("/{id:guid}/coupons/generate", (Guid id, GenerateCouponsRequest r, PromotionService s, CancellationToken ct) =>
            s.GenerateCouponsAsync(id, r, ct))
            .RequirePermission(Permission.ManageCampaigns).RequireManageForWrites();
        group.MapGet("/{id:guid}/coupons/csv", async (Guid id, PromotionService s, CancellationToken ct) =>
        {
            // The service returns a tuple of file name and CSV content; the handler deconstructs
            // it and sends a download with a UTF-8 text/csv content type under that name.
            var (fileName, csv) = await s.CouponsCsvAsync(id, ct);
            return Results.File(csv, "text/csv; charset=utf-8", fileName);
        }).RequirePermission(Permission.ManageCampaigns);

        // Merkezden imzalı paket: merkez tanımları dağıtır, şube burada uygular.
        group.MapPost("/central-package", (ImportPromotionPackageRequest r, PromotionService s, CancellationToken ct) =>
            s.ImportPackageAsync(r, ct))
            .RequirePermission(Permission.ManageSettings).RequireLicenseModule(LicenseModule.MultiLocation)
            .RequireManageForWrites()
            .WithSummary("Merkezden imzalı kampanya paketi (çok şube, şube tarafı).");

        // Adisyona atama — kasaiçinden kullanılır (Apply).
        var order = app.MapGroup("/api/v1/orders/{orderId:guid}/promotions")
            .WithTags("Kampanyalar")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.Promotions);

        // orderId is bound from the group prefix, so each route in this group acts on the order
        // named in the URL.
        order.MapGet("/", (Guid orderId, PromotionService s, CancellationToken ct) => s.GetOrderAsync(orderId, ct));

        // The coupon is set and cleared per order; neither this PUT nor the DELETE below addresses
        // a coupon by its own id.
        order.MapPut("/coupon", (Guid orderId, OrderCouponRequest r, PromotionService s, CancellationToken ct) =>
            s.SetCouponAsync(orderId, r, ct))
            .RequirePermission(Permission.ManageCampaigns);
        order.MapDelete("/coupon", (Guid orderId, PromotionService s, CancellationToken ct) =>
            s.RemoveCouponAsync(orderId, ct))
            .RequirePermission(Permission.ManageCampaigns);

        // Both orderId and promotionId come from the route, and the SuppressPromotionRequest body
        // is passed on to the service; restore below takes no body.
        order.MapPost("/{promotionId:guid}/remove", (Guid orderId, Guid promotionId, SuppressPromotionRequest r, PromotionService s, CancellationToken ct) =>
            s.SuppressAsync(orderId, promotionId, r, ct))
            .RequirePermission(Permission.ManageCampaigns)
            .WithSummary("Kampanyayı bu adisyondan kaldırır (sebepli; ApplyDiscount ya da yetkili onayı X-Approval-Pin).");

        order.MapPost("/{promotionId:guid}/restore", (Guid orderId, Guid promotionId, PromotionService s, CancellationToken ct) =>
            s.RestoreAsync(orderId, promotionId, ct))
            .RequirePermission(Permission.ManageCampaigns);

        // Personel: yetkili PIN onayı zorunlu.
        order.MapPut("/staff", (Guid orderId, StaffDiscountRequest r, PromotionService s, CancellationToken ct) =>
            s.SetStaffAsync(orderId, r, ct))
            .RequirePermission(Permission.ApplyDiscount)
            .WithSummary("Personel indirimi: kampanya yöneticisinin PIN onayı (X-Approval-Pin) zorunlu.");
        // Clearing the staff discount requires the same ApplyDiscount permission as setting it.
        order.MapDelete("/staff", (Guid orderId, PromotionService s, CancellationToken ct) =>
            s.ClearStaffAsync(orderId, ct))
            .RequirePermission(Permission.ApplyDiscount);

        // Müşteri puanı: Apply yetkisi (atama/çıkarmayla aynı).
        order.MapPost("/member", (Guid orderId, LoyaltyMemberPromotionRequest r, PromotionService s, CancellationToken ct) =>
            s.SetMemberAsync(orderId, r, ct))
            .RequirePermission(Permission.ManageCampaigns)
            .RequireLicenseModule(LicenseModule.Loyalty);
        // The DELETE does not repeat the Loyalty module requirement that the POST adds, so it
        // needs only the group's Promotions module.
        order.MapDelete("/member", (Guid orderId, PromotionService s, CancellationToken ct) =>
            s.ClearMemberAsync(orderId, ct))
            .RequirePermission(Permission.ManageCampaigns);

        // Takes no body; only the order id from the route reaches RecalculateAsync.
        order.MapPost("/recalculate", (Guid orderId, PromotionService s, CancellationToken ct) =>
            s.RecalculateAsync(orderId, ct))
            .RequirePermission(Permission.ManageCampaigns);
    }
}
