/*
 * Maps a GET route that returns the calling user's notification summary, and registers the service
 * that builds it.
 */
using System.Security.Claims;
using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Server.Notifications;

namespace Galvotec.Pos.Server.Endpoints;

public static class NotificationEndpoints
{
    public static void MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        // The caller's ClaimsPrincipal and cancellation token go straight to the service, whose
        // result is the response.
        app.MapGet("/api/v1/notifications/summary", async (
                ClaimsPrincipal user,
                NotificationSummaryService s,
                CancellationToken ct) => await s.GetAsync(user, ct))
            .WithTags("Bildirimler")
            .WithSummary("Zil özeti: açık kalem sayıları (yetki ve modüle göre süzülür; sıfır olan kalem yok; okundu bilgisi tutulmaz).");
    }

    public static IServiceCollection AddNotificationSummary(this IServiceCollection services)
    {
        // Scoped, so each request gets its own instance, which the mapped handler resolves as a
        // parameter.
        services.AddScoped<NotificationSummaryService>();
        return services;
    }
}
