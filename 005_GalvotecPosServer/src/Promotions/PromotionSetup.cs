/*
 * Registers the promotion services for dependency injection and returns the collection so calls
 * can be chained.
 */
using Galvotec.Pos.Data;
using Galvotec.Pos.Server.QrMenu;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Promotions;

public static class PromotionSetup
{
    public static IServiceCollection AddPosPromotions(this IServiceCollection services)
    {
        services.AddSingleton<PromotionRuleCache>();
        services.AddScoped<PromotionSaveHook>();
        // Resolving through the concrete registration gives one PromotionSaveHook per scope,
        // whether it is requested directly or as IPosSaveHook.
        services.AddScoped<IPosSaveHook>(sp => sp.GetRequiredService<PromotionSaveHook>());
        services.AddScoped<PromotionService>();
        services.AddHostedService<PromotionDemoSeeder>();
        services.AddSingleton<IQrMenuCampaignSource, PromotionsQrMenuSource>();
        return services;
    }
}
