using System.Security.Claims;
using Galvotec.Pos.Contracts.Reports.Executive;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Reporting;
using Galvotec.Pos.Server.Reporting.Ops;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Yönetici raporu uçları (masa elden çıkar, masa yoğunluğu, kasa raporu, kasa oturum
/// defteri, raporlama ayarları). <see cref="ExecReportEndpoints"/> ile aynı formülle (lisans
/// <c>AdvancedReports</c>, kategori filtre sınırı) korunur; kendi uç kümesi.
/// </summary>
public static class ExecOpsEndpoints
{
    public static void MapExecOpsEndpoints(this IEndpointRouteBuilder app)
    {
        // This is a separate group on the same route prefix, so it does not inherit the validation
        // or plan report-history filters added to the group in ExecReportEndpoints; only the
        // licence gates applied below reach these endpoints.
        var g = app.MapGroup("/api/v1/reports/pro").WithTags("Patron Raporları");
        // The return value is ignored, so this relies on the licence gates being attached to g
        // itself.
        ExecReportEndpoints.RequireAdvancedReports(g);

        // Masa elden çıkarma (iptal/iade): masaya bağlı sipariş iptal/iade olayları + tutarları.
        g.MapGet("/write-offs", ([AsParameters] ExecFilterQuery q, string? sort,
                int? page, int? pageSize, ExecTableReportService s, CancellationToken ct) =>
            s.ReportAsync(q.ToFilter(), sort, page, pageSize, ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Masa elden çıkarma: masaya bağlı sipariş iptal/iade olayları; sayfalı satırlar.");

        // Masa yoğunluğu: ödeme anlık görüntüsünden zaman aşımı ve kullanım (yönetici kesitinde).
        g.MapGet("/table-density", ([AsParameters] ExecFilterQuery q,
                ExecDensityReportService s, CancellationToken ct) => s.ReportAsync(q.ToFilter(), ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Masa yoğunluğu: ort./en uzun kapalı tutum, açık kalan, seyir/servis. ort.; zaman aşımı kaçırma.");

        // Kasa raporu (yönetici): tüm kasiyerlerin defterler capraz.
        g.MapGet("/cash", (ClaimsPrincipal user, [AsParameters] ExecFilterQuery q,
                ExecCashReportService s, CancellationToken ct) => s.ReportAsync(user, q.ToFilter(), ct))
            .RequirePermission(Permission.ViewReports)
            .WithSummary("Kasa raporu (yönetici): tüm kasiyerlerin defterler capraz.");
        // Kasa raporu — oturum defteri.
        g.MapGet("/cash/sessions/{id:guid}", (ClaimsPrincipal user, Guid id, ExecCashReportService s,
                CancellationToken ct) => s.SessionAsync(user, id, ct))
            .RequirePermission(Permission.ViewReports).WithSummary("Kasa raporu — oturum defteri.");
        // userId, from and to are all optional query values, and nulls are passed through
        // unchanged. The caller's principal goes along too, so the service decides the cashier and
        // the date range.
        g.MapGet("/cash/statement", (ClaimsPrincipal user, Guid? userId, DateOnly? from, DateOnly? to,
                ExecCashReportService s, CancellationToken ct) => s.StatementAsync(user, userId, from, to, ct))
            .RequirePermission(Permission.ViewReports).WithSummary("Kasa raporu — kasiyer hesap ekstresi.");

        // Raporlama ayarları alt sekmeleri (varsayılan filtreler); yalnızca Yönetmen/Sistem erişimi.
        g.MapGet("/settings", (ExecReportSettingsService s, CancellationToken ct) => s.GetDtoAsync(ct))
            .RequirePermission(Permission.ManageSettings)
            .WithSummary("Raporlama ayarları (Filtreleme sekmesi).");
        // The request body is bound from JSON. This uses a stricter permission than the read-only
        // reports because it changes the default filters that every report starts from.
        g.MapPut("/settings", (ExecReportSettingsRequest r, ExecReportSettingsService s, CancellationToken ct) => s.SaveAsync(r, ct))
            .RequirePermission(Permission.ManageSettings)
            .WithSummary("Raporlama ayarları kaydet (Filtreleme sekmesi).");
    }
}
