/*
 * Exposes the QR menu HTTP surface and registers the services behind it. All routes sit under one
 * group that runs a validation filter and requires the QrMenu license module. Each route also
 * requires its own permission, and write routes for settings, stats apply and category images
 * additionally require RequireManageForWrites. The handlers are thin and delegate to scoped
 * services. The registration method wires singleton relay components and runs the relay as a
 * hosted background service.
 */
using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR Menü endpoint'leri: QR masa-talepleri, talep ayarları,
/// menü istatistikleri ve kategori fotoğrafları.
/// Lisans: QrSelfSupport.
/// </summary>
public static class QrMenuRequestEndpoints
{
    /// <summary>
    /// Call this after AddPosQrMenuRequests has registered the services, because every handler
    /// resolves its service from DI per request.
    /// </summary>
    public static void MapQrMenuRequestEndpoints(this IEndpointRouteBuilder app)
    {
        // Group-level filters and the license requirement apply to every route mapped on g, so a
        // new route gets them automatically.
        var g = app.MapGroup("/api/v1/qr-menu/requests").WithTags("QrRequests")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.QrMenu);

        // Talep okuma/işleme yüzeyi — sipariş erişim yetkisi gerekir.
        g.MapGet("/", (QrRequestService s, CancellationToken ct) => s.ListAsync(ct))
            .RequirePermission(Permission.OrderCreate).WithSummary("Aktif QR masa-talepleri");
        // A missing body is replaced with a default request object, so AcceptAsync never receives
        // null; the reject and settings routes below follow the same pattern.
        g.MapPost("/{id:guid}/accept", (Guid id, QrRequestAcceptRequest r, QrRequestService s, CancellationToken ct) =>
                s.AcceptAsync(id, r ?? new QrRequestAcceptRequest(), ct))
            .RequirePermission(Permission.OrderCreate).WithSummary("Talebi kabul et → sipariş + Messenger bildirimi");
        g.MapPost("/{id:guid}/reject", (Guid id, QrRequestRejectRequest r, QrRequestService s, CancellationToken ct) =>
                s.RejectAsync(id, r ?? new QrRequestRejectRequest(), ct))
            .RequirePermission(Permission.OrderCreate).WithSummary("Talebi reddet (sebep zorunlu)");
        g.MapPost("/{id:guid}/seen", (Guid id, QrRequestService s, CancellationToken ct) => s.SeenAsync(id, ct))
            .RequirePermission(Permission.OrderCreate).WithSummary("Talebi görüldü işaretle");

        // Talep ayarları — okuma QR masa yönetimi yetkisiyle, yazma yalnız Manage.
        g.MapGet("/settings", (QrRequestService s, CancellationToken ct) => s.GetSettingsAsync(ct))
            .RequirePermission(Permission.ManageFloor);
        // Reading settings needs only ManageFloor, while writing also passes the manage-for-writes
        // gate.
        g.MapPut("/settings", (QrRequestSettingsRequest r, QrRequestService s, CancellationToken ct) =>
                s.UpdateSettingsAsync(r, ct))
            .RequirePermission(Permission.ManageFloor).RequireManageForWrites();

        // Menü istatistikleri — tarih aralığı (varsayılan son 30 gün) + saat aralığı + kategori;
        // "sonucu uygula" yalnız Manage.
        g.MapGet("/stats", (DateOnly? from, DateOnly? to, Guid? categoryId, int? fromHour, int? toHour,
                QrMenuStatsService s, TimeProvider time, CancellationToken ct) =>
            {
                // The date comes from the injected TimeProvider in local time, so tests can
                // substitute the clock.
                var today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);
                var end = to ?? today;
                // When both dates are omitted, To is today and From is 29 days earlier, giving a
                // 30-day window inclusive of both ends; if only to is given, the window ends on
                // that day.
                return s.GetAsync(new QrMenuStatsQuery
                {
                    From = from ?? end.AddDays(-29),
                    To = end,
                    CategoryId = categoryId,
                    FromHour = fromHour is >= 0 and <= 24 ? fromHour : null,
                    ToHour = toHour is >= 0 and <= 24 ? toHour : null,
                }, ct);
            })
            .RequirePermission(Permission.ManageSettings).WithSummary("QR menü istatistikleri");
        // The handler wraps the count returned by ApplyOrderAsync as JSON, so a response of
        // changed 0 means nothing was reordered.
        g.MapPost("/stats/apply", async (QrMenuApplyOrderRequest r, QrMenuStatsService s, CancellationToken ct) =>
            {
                var n = await s.ApplyOrderAsync(r, ct);
                return Results.Ok(new { changed = n });
            })
            .RequirePermission(Permission.ManageFloor).RequireManageForWrites()
            .WithSummary("Ürün bütçesi sırasını kategori sırasına uygula");

        // Kategoriler — QR masa yönetimi yetkisi; fotoğraf yazma yalnız Manage.
        g.MapGet("/categories", (QrMenuCategoryService s, CancellationToken ct) => s.ListAsync(ct))
            .RequirePermission(Permission.ManageFloor);
        // Returns 404 when the category has no image; otherwise it serves raw bytes with the
        // stored content type.
        g.MapGet("/categories/{id:guid}/image", (Guid id, QrMenuCategoryService s, HttpContext http) =>
            {
                var img = s.GetImage(id);
                if (img is null) return Results.NotFound();
                // Browsers may cache the image for 60 seconds, and nosniff stops them from
                // guessing a type other than the declared one.
                http.Response.Headers.CacheControl = "public, max-age=60";
                http.Response.Headers.XContentTypeOptions = "nosniff";
                return Results.File(img.Value.Bytes, img.Value.ContentType);
            })
            .RequirePermission(Permission.ManageFloor);
        g.MapPut("/categories/{id:guid}/image", (Guid id, QrMenuCategoryImageRequest r, QrMenuCategoryService s, CancellationToken ct) =>
                s.SetImageAsync(id, r, ct))
            .RequirePermission(Permission.ManageFloor).RequireManageForWrites()
            .WithSummary("Kategori fotoğrafı kırp/ölçekle → KVKK madde 3");
        // Responds 204 once RemoveImageAsync completes; the shown handler inspects no result from
        // it.
        g.MapDelete("/categories/{id:guid}/image", async (Guid id, QrMenuCategoryService s, CancellationToken ct) =>
            {
                await s.RemoveImageAsync(id, ct);
                return Results.NoContent();
            })
            .RequirePermission(Permission.ManageFloor).RequireManageForWrites();
    }

    public static IServiceCollection AddPosQrMenuRequests(this IServiceCollection services)
    {
        // Bulut istemcisi port arkasında.
        services.AddSingleton<IQrRequestCloudClient>(sp => sp.GetRequiredService<QrMenuCloudClient>());
        // These singletons live for the whole process, so any state they hold is shared across
        // requests and the background relay.
        services.AddSingleton<QrRequestRelayState>();
        services.AddSingleton<QrRequestIngestor>();
        services.AddSingleton<QrRequestOutbox>();
        services.AddSingleton<QrMenuStatsSync>();
        services.AddSingleton<QrRequestRelay>();
        // The hosted service resolves the same singleton QrRequestRelay, so code that injects the
        // relay and the background loop share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<QrRequestRelay>());
        // Request-facing services are scoped and get a fresh instance per HTTP request.
        services.AddScoped<QrRequestService>();
        services.AddScoped<QrMenuCategoryService>();
        services.AddScoped<QrMenuStatsService>();
        return services;
    }
}
