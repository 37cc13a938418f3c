/*
 * Exposes product sold-out toggling and an availability overview under /api/v1/menu, and registers
 * the services behind them. Both endpoints delegate to ProductAvailabilityService. The PUT checks
 * ChangeProductAvailability twice, once as a route filter and again on the operation context. It
 * passes the acting user and the context time to the service.
 */
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Core.Security;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Menu;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Ürün tükendi / satışa açık durumu ve kanal iletim özeti.
/// </summary>
public static class ProductAvailabilityEndpoints
{
    public static void MapProductAvailabilityEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api/v1/menu")
            .WithTags("Menü")
            .AddEndpointFilter<ValidationFilter>();

        api.MapPut("/products/{id:guid}/availability",
            async (Guid id, SetProductAvailabilityRequest r, OpContextFactory f,
                ProductAvailabilityService s, CancellationToken ct) =>
            {
                var ctx = await f.CreateAsync("menu.product-availability", false, ct);
                ctx.Require(Permission.ChangeProductAvailability);
                // r.SoldOut is the desired state, not a toggle, so sending the same request twice
                // leaves the same result. The "manual" argument tags the change source, and the
                // time comes from ctx.Now rather than the wall clock.
                return await s.SetAsync(id, r.SoldOut, "manual", ctx.UserName, ctx.Now, ct);
            })
            .RequirePermission(Permission.ChangeProductAvailability)
            .WithSummary("Tükendi / Satışa aç (istenen durum; aynı istek aynı sonuç). Sunucu satışı engellemez (K2).");

        api.MapGet("/availability",
            (ProductAvailabilityService s, CancellationToken ct) => s.OverviewAsync(ct))
            .RequireAnyPermission(Permission.ChangeProductAvailability, Permission.ManageMenu)
            .WithSummary("Şu an tükenen ürünler ve kanal iletim durumu.");
    }

    public static IServiceCollection AddProductAvailability(this IServiceCollection services)
    {
        services.AddScoped<ProductAvailabilityService>();
        services.AddSingleton<ChannelAvailabilitySignal>();
        services.AddSingleton<ProductAvailabilityMonitor>();
        // Resolving the hosted service from the container reuses the singleton monitor instead of
        // constructing a second instance. Injected consumers and the background host therefore
        // share one object.
        services.AddHostedService(sp => sp.GetRequiredService<ProductAvailabilityMonitor>());
        return services;
    }
}
