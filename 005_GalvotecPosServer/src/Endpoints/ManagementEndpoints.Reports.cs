/*
 * Maps the reporting and day-close routes, with each handler mostly forwarding to ReportService.
 * The whole group runs ValidationFilter and PlanReportHistoryFilter. The product and user sales
 * breakdowns also need CloseShift, the AdvancedReports license module and the AdvancedReport
 * capability. Product sales default to no grouping and a descending quantity sort, and top is
 * capped: 10000 becomes 5000, and 0 or a negative value means no limit. Day-close routes carry
 * AllowWhenSalesClosed, and the reprint and business-day routes consult PlanLimitService so the
 * plan bounds which days can be reached.
 */
using Galvotec.Pos.Contracts.Reports;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Data;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Printing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Plans;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace Galvotec.Pos.Server.Endpoints;

public static partial class ManagementEndpoints
{
    public static void MapReportEndpoints(this IEndpointRouteBuilder app)
    {
        // Both filters apply to every report route below, in addition to any route-level
        // permission or license requirement.
        var group = app.MapGroup("/api/v1/reports").WithTags("Rapor")
            .AddEndpointFilter<ValidationFilter>()
            .AddEndpointFilter<PlanReportHistoryFilter>();

        // date may be null, and EndOfDayAsync receives it as is.
        group.MapGet("/end-of-day", (DateOnly? date, ReportService s, CancellationToken ct) => s.EndOfDayAsync(date, ct)).RequirePermission(Permission.CloseShift);

        // The X report reuses EndOfDayAsync with a null date, so it returns the same result as
        // end-of-day called without a date.
        group.MapGet("/x-report", (ReportService s, CancellationToken ct) => s.EndOfDayAsync(null, ct))
            .RequirePermission(Permission.CloseShift);

        // This route adds no RequirePermission of its own and stays reachable while sales are
        // closed.
        group.MapGet("/day-close-status", (ReportService s, CancellationToken ct) =>
                s.GetDayCloseStatusAsync(ct))
            .AllowWhenSalesClosed()
            .WithSummary(
                "Günü Kapat başlangıcı: bekleyen gün, o günün açık adisyon sayısı ve kasaları, devreden nakit. Satış tutarı dönmez. CloseShift ya da ViewReports.");

        // Closes all pending days and today through a single CloseAllDaysAsync call.
        group.MapPost("/end-of-day/close-all", (CloseAllDaysRequest r, ReportService s, CancellationToken ct) =>
                s.CloseAllDaysAsync(r, ct))
            .AllowWhenSalesClosed()
            .WithSummary(
                "Günü Kapat (PIN onaylı): bekleyen tüm günler ve bugün tek işlemde; eski günlerin açık kasaları sayılmadan kapanır; en çok bir yazarkasa raporu.");

        group.MapPost("/day-close/auto", async (ReportService s, OpContextFactory contexts, CancellationToken ct) =>
            {
                // The operation context supplies the user id, user name and device id that are
                // passed on, so the automatic close is recorded against the caller.
                var ctx = await contexts.CreateAsync("report.auto-close", ct: ct);
                return await s.TriggerAutoCloseAsync(ctx.UserId, ctx.UserName, ctx.DeviceId, ct);
            }).AllowWhenSalesClosed()
            .WithSummary(
                "Sabah otomatik kapanışı tetikler (PIN istemez; 1.1.35: tek uçuşlu arka plan işine katılır, 8 sn içinde bitmezse day_close_in_progress): önceki günler kapanır ya da neden durduğu döner.");

        // Closes a single day. Like close-all, it stays reachable once sales are closed.
        group.MapPost("/end-of-day/close", (CloseDayRequest r, ReportService s, CancellationToken ct) => s.CloseDayAsync(r, ct))
            .AllowWhenSalesClosed()
            .WithSummary("Gün kapatma (PIN onaylı): ÖKC Z raporu, rapor anlık görüntüsü; gün kayıtları kilitlenir.");

        group.MapPost("/end-of-day/print",
                async (PrintEndOfDayRequest r, ReportService s, PlanLimitService limits, PosDbContext db, BusinessClock clock, CancellationToken ct) =>
                {
                    // Saklanan gün sonu raporunu yeniden basmak bir "rapor görüntüleme"; gün, plan sınırına
                    // göre denetlenir.
                    await limits.EnsureReportDayAsync(r.BusinessDate, db, clock, ct);
                    // The plan check above runs first, so a day outside the plan's report window
                    // is refused before anything is sent to the printer.
                    return await s.PrintEndOfDayAsync(r, ct);
                }).AllowWhenSalesClosed()
            .WithSummary("Kapanmış günün saklanan gün sonu raporunu rapor yazıcısından yeniden basar (ViewReports ya da CloseShift).");

        // The earliest reachable day comes from the plan limit, and take defaults to 31 when the
        // query leaves it out.
        group.MapGet("/business-days", async (int? take, ReportService s, PlanLimitService limits, PosDbContext db, BusinessClock clock, CancellationToken ct) =>
                await s.GetDaysAsync(await limits.EarliestReportDayAsync(db, clock, ct), take ?? 31, ct))
            .RequirePermission(Permission.CloseShift);

        // Rapor (7.1 "Rapor"): ÜRÜN KIRILIMI. Lisans modülü Rapor ve ayrıca Gelişmiş Rapor yeteneği
        // gerekir (yetkili ama lisanssız çağrı da 403 dönsün).
        group.MapGet("/product-sales", (DateOnly? from, DateOnly? to, Guid? categoryId, string? search, Guid? userId,
                OrderType? orderType, Guid? areaId, ProductSalesGrouping? groupBy, ProductSalesSort? sort, bool? ascending, int? top,
                bool? detail, ReportService s, CancellationToken ct) =>
                s.ProductSalesAsync(new ProductSalesQuery
                {
                    From = from, To = to, CategoryId = categoryId, Search = search, UserId = userId,
                    OrderType = orderType, AreaId = areaId,
                    GroupBy = groupBy ?? ProductSalesGrouping.None, Sort = sort ?? ProductSalesSort.Quantity, Ascending = ascending ?? false,
                    Top = top is > 0 ? Math.Min(top.Value, 5000) : null,
                    // Detaylı rapor: kalem bazlı taraflar (tutar ayrışımı, kategori kırılımı, kullanıcı ürün kırılımı)
                    Detail = detail ?? false
                }, ct))
            .RequirePermission(Permission.CloseShift)
            .RequireLicenseModule(LicenseModule.AdvancedReports)
            .RequireLicenseCapability(LicenseCapability.AdvancedReport)
            .WithSummary("Ürün satış raporu: tarih aralığı; isteğe bağlı kategori, ürün adı, kullanıcı, kanal, masa bölümü, gün/hafta/ay/yıl kırılımı, sıralama ve ilk N.");

        // 7.1 "Rapor": KULLANICI KIRILIMI. Ürün kırılımıyla aynı gerekçe.
        group.MapGet("/user-sales", (DateOnly? from, DateOnly? to, ReportService s, CancellationToken ct) =>
                s.UserSalesAsync(from, to, ct))
            .RequirePermission(Permission.CloseShift)
            .RequireLicenseModule(LicenseModule.AdvancedReports)
            .RequireLicenseCapability(LicenseCapability.AdvancedReport);
    }
}
