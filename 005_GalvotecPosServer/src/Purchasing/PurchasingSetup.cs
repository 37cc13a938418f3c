/*
 * Registers purchasing in dependency injection: one cache version shared app-wide, and a new
 * PurchasingService for each scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Purchasing;

public static class PurchasingSetup
{
    public static IServiceCollection AddPosPurchasing(this IServiceCollection services)
    {
        services.AddSingleton<PurchasingCacheVersion>();
        services.AddScoped<PurchasingService>();
        return services;
    }
}
