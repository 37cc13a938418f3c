using Galvotec.Pos.Contracts.QrMenu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.QrMenu;

/// <summary>
/// QR menü özelliğinin admin endpoint'leri — grup lisans modülü, yazma işlemleri için
/// yönetim yetkisi ve `Permission.ManageMenu` izni ile korunur.
/// </summary>
public static class QrMenuEndpoints
{
    /// <summary>
    /// Registers the admin QR menu routes, then the request and menu board endpoints, which are mapped
    /// on the app itself and so do not inherit this group's filters.
    /// </summary>
    public static void MapQrMenuEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits these filters: validation, the QrMenu license module, manage
        // rights for writes and the QrMenu permission.
        // The routes are the absolute paths the clients call (QrMenuRoutes), so the group adds no prefix.
        var group = app.MapGroup("/")
            .WithTags("QR Menü")
            .AddEndpointFilter<ValidationFilter>()
            .RequireLicenseModule(LicenseModule.QrMenu)
            .RequireManageForWrites()
            .RequirePermission(Permission.ManageMenu);

        group.MapGet(QrMenuRoutes.Status, async (QrMenuService s, CancellationToken ct) => await s.GetStatusAsync(ct))
            .WithSummary("QR menü özeti");
        group.MapPost(QrMenuRoutes.Publish, async (QrMenuService s, CancellationToken ct) => await s.PublishNowAsync(ct))
            .WithSummary("Menüyü şimdi yayınla");

        group.MapGet(QrMenuRoutes.Settings, async (QrMenuService s, CancellationToken ct) => await s.GetSettingsAsync(ct));
        group.MapPut(QrMenuRoutes.Settings, async (QrMenuSettingsRequest r, QrMenuService s, CancellationToken ct) => await s.UpdateSettingsAsync(r, ct));

        group.MapGet(QrMenuRoutes.SlugCheck, async (string slug, QrMenuService s, CancellationToken ct) => await s.CheckSlugAsync(slug, ct))
            .WithSummary("Slug kullanılabilir mi");
        // Image reads are synchronous and take HttpContext so Image can set response headers
        // before returning the file.
        group.MapGet(QrMenuRoutes.Logo, (QrMenuService s, HttpContext http) => Image(s.GetLogo(), http));
        group.MapPut(QrMenuRoutes.Logo, async (QrMenuImageUploadRequest r, QrMenuService s, CancellationToken ct) => await s.SetLogoAsync(r, ct));
        // Logo removal returns 204 with no body instead of the service result.
        group.MapDelete(QrMenuRoutes.Logo, async (QrMenuService s, CancellationToken ct) => { await s.RemoveLogoAsync(ct); return Results.NoContent(); });

        group.MapGet(QrMenuRoutes.Products, async (QrMenuService s, CancellationToken ct) => await s.GetProductsAsync(ct));
        group.MapPut(QrMenuRoutes.Products + "/{id:guid}", async (Guid id, QrMenuProductRequest r, QrMenuService s, CancellationToken ct) => await s.UpdateProductAsync(id, r, ct));
        // Only the SoldOut flag is taken from the request body; the product id comes from the
        // route.
        group.MapPost(QrMenuRoutes.Products + "/{id:guid}/sold-out", async (Guid id, QrMenuSoldOutRequest r, QrMenuService s, CancellationToken ct) => await s.SetSoldOutAsync(id, r.SoldOut, ct))
            .WithSummary("+7 Tükendi işaretini aç/kapat (günlük davranan otomatik + global kullanıcı kilidi — bkz. impl. plan Karar 39)");

        group.MapGet(QrMenuRoutes.Products + "/{id:guid}/image", (Guid id, QrMenuService s, HttpContext http) => Image(s.GetImage(id), http));
        group.MapPut(QrMenuRoutes.Products + "/{id:guid}/image", async (Guid id, QrMenuImageUploadRequest r, QrMenuService s, CancellationToken ct) => await s.SetImageAsync(id, r, ct))
            .WithSummary("Ürün görselini ayarla (bağımsız yayın batch'i)");
        group.MapDelete(QrMenuRoutes.Products + "/{id:guid}/image", async (Guid id, QrMenuService s, CancellationToken ct) => { await s.RemoveImageAsync(id, ct); return Results.NoContent(); });

        group.MapGet(QrMenuRoutes.Tables, async (QrMenuService s, CancellationToken ct) => await s.GetTablesAsync(ct))
            .WithSummary("Masa QR kodları");

        QrMenuRequestEndpoints.MapQrMenuRequestEndpoints(app);

        MenuBoard.MenuBoardEndpoints.MapMenuBoardEndpoints(app);
    }

    /// <summary>`GetLogo`/`GetImage`'den gelen (bytes, mime) → 200 + cache header'ları;
    /// yoksa 404.</summary>
    private static IResult Image((byte[] Bytes, string MimeType)? file, HttpContext http)
    {
        // A null tuple from GetLogo or GetImage means no stored image, answered with 404.
        if (file is null) return Results.NotFound();
        // Public caching for 60 seconds lets a replaced image stay visible to clients for up to a
        // minute.
        http.Response.Headers.CacheControl = "public, max-age=60";
        // nosniff makes browsers use the stored MIME type instead of guessing from the bytes.
        http.Response.Headers.XContentTypeOptions = "nosniff";
        return Results.File(file.Value.Bytes, file.Value.MimeType);
    }
}
