/*
 * Registers the connection center with dependency injection. The delivery and loyalty stores are
 * singletons, each paired with a post-configure hook for its options type, and a hosted service
 * fills those stores at startup.
 */
using Galvotec.Pos.Server.Integration.Connections;
using Galvotec.Pos.Server.Services;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Endpoints;

/// <summary>
/// Bağlantı merkezi: entegrasyon ayarları <c>AppSettings</c>’te tutulur; çalışma čağı IOptions’a yansıtılır.
/// </summary>
public static class ConnectionsSetup
{
    public static IServiceCollection AddConnectionsCenter(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<DeliveryConnectionStore>();
        // Post-configure hooks run whenever the options instance is built, after the regular
        // configuration.
        services.AddSingleton<IPostConfigureOptions<Integration.DeliveryOptions>, DeliveryConnectionPostConfigure>();

        services.AddSingleton<LoyaltyConnectionStore>();
        services.AddSingleton<IPostConfigureOptions<Integration.LoyaltyOptions>, LoyaltyConnectionPostConfigure>();

        services.AddSingleton<DeliveryChannelAccounts>();
        services.AddScoped<RecoveryKitService>();
        services.AddScoped<ConnectionsService>();
        services.AddSingleton(new CloudBackupDefaults((configuration["Licensing:CloudBaseUrl"] is { Length: > 0 } u ? u : new Integration.LicensingOptions().CloudBaseUrl).TrimEnd('/')));
        services.AddHostedService<ConnectionsStartupService>();

        return services;
    }
}
