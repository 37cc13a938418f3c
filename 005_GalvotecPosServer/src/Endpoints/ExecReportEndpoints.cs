/*
 * Registers the fixed executive report endpoints under the "/api/v1/reports/pro" prefix, then
 * registers the operations report endpoints on the same prefix. Every route in this group passes
 * an advanced-reports license gate, needs the ViewReports permission, and runs through two
 * endpoint filters before reaching its report service. The handlers only bind query values and
 * forward the filter built by ToFilter() to the service.
 */
using System.Security.Claims;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Plans;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>Yönetici raporları: önceden hazırlanmış sabit rapor uçları (Business).</summary>
public static class ExecReportEndpoints
{
    /// <summary>
    /// Puts two checks on the group, the AdvancedReports license module and the AdvancedReport
    /// capability, and returns the group. Both this group and the operations group call it, so the
    /// two groups keep the same license gate.
    /// </summary>
    public static RouteGroupBuilder RequireAdvancedReports(RouteGroupBuilder g) =>
        g.RequireLicenseModule(Licensing.LicenseModule.AdvancedReports)
         .RequireLicenseCapability(LicenseCapability.AdvancedReport);

    public static void MapExecReportEndpoints(this IEndpointRouteBuilder app)
    {
        // Filters added to the group run for every endpoint mapped on it, before the handler.
        var g = app.MapGroup("/api/v1/reports/pro")
                   .WithTags("Patron Raporları")
                   .AddEndpointFilter<ValidationFilter>()
                   .AddEndpointFilter<PlanReportHistoryFilter>();
        // Applies the license gate to every endpoint mapped below on this group.
        RequireAdvancedReports(g);

        // Çekirdek uçları: filtre çubuğu seçenekleri + rapor zarfı.
        g.MapGet("/filter-options", (ClaimsPrincipal user, ExecReportService s, CancellationToken ct)
                => s.GetFilterOptionsAsync(user, ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Filtre çubuğu seçenekleri: alanlar, kategoriler, kullanıcılar, bugün, iş günü başlangıç saati, maliyet erişimi.");

        // Yönetici özeti: KPI'lar + önceki dönem + öngörü + ısı haritası + kategori payı + uyarılar.
        g.MapGet("/summary", (ClaimsPrincipal user, [AsParameters] ExecFilterQuery q,
                ExecReportService s, CancellationToken ct) => s.SummaryAsync(user, q.ToFilter(), ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Yönetici özeti: KPI, önceki dönem, seri, ısı haritası, kategori payı, öngörü, uyarılar.");

        // Ürün performansı: en çok/kârlı/az satan kesitleri + menü mühendisliği + kategori + sayfalı satırlar.
        g.MapGet("/products", (ClaimsPrincipal user, [AsParameters] ExecFilterQuery q, ProductSort? sort,
                int? page, int? pageSize, Guid? productId, string? search, ExecReportService s, CancellationToken ct)
                => s.Products(user, q.ToFilter(), productId, search, sort ?? default, page, pageSize, ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Ürün performansı: en çok/en kârlı/en az satan, kategori, menü mühendisliği; sayfalı satırlar (sort, page, pageSize, productId, search).");

        // Personel raporu: garson/kasiyer bazında satış, adisyon, ortalama, ikram/iptal/indirim + önceki dönem.
        g.MapGet("/staff", (ClaimsPrincipal user, [AsParameters] ExecFilterQuery q, ExecReportService s,
                CancellationToken ct) => s.GetStaffAsync(q.ToFilter(), ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Personel raporu: garson/kasiyer bazında satış, adisyon, ortalama, ikram/iptal/indirim, önceki dönem.");

        // Stok öngörüsü: hız bazlı kalan gün, durum (Acil/Yakında/Yeterli/Veri yetersiz), öneri, koli, tedarikçi.
        g.MapGet("/stock-cover", (ExecReportService s, CancellationToken ct) => s.StockCoverAsync(ct))
            .RequirePermission(Permission.ViewReports).RequireLicenseModule(Licensing.LicenseModule.Inventory)
            .WithSummary("Stok öngörüsü: kalem bazlı kalan gün, durum (Acil/Yakında/Yeterli/Veri yetersiz), öneri ve koli, tedarikçi.");

        // The operations endpoints build their own group from app. They get the license gate but
        // not ValidationFilter or PlanReportHistoryFilter. Calling this method also maps those
        // operations routes.
        ExecOpsEndpoints.MapExecOpsEndpoints(app);
    }
}
