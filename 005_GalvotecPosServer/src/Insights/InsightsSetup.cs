using Galvotec.Pos.Licensing;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Server-side wiring for the owner-insights publisher.
/// Registers the background scheduler + slow cache + snapshot builder.
/// </summary>
public static class InsightsSetup
{
    /// <summary>
    /// Register the insights publisher and its supporting services.
    /// </summary>
    public static IServiceCollection AddPosInsights(
        IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Binds the section by name; missing keys leave InsightsOptions at its defaults rather
        // than failing at startup.
        services.Configure<InsightsOptions>(configuration.GetSection(InsightsOptions.Section));

        services.AddSingleton<IInsightsCloudSigner, LicenseInsightsCloudSigner>();
        // Scoped, so it must be resolved inside a created scope; resolving it straight from the
        // root provider in a singleton would pin one instance for the app's lifetime.
        services.AddScoped<InsightsSnapshotBuilder>();
        services.AddSingleton<InsightsSlowCache>();
        // Named HttpClient for the publisher, using the cloud TLS handler.
        services.AddHttpClient(InsightsPublisher.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(sp =>
                sp.GetRequiredService<CloudTlsHandlerFactory>()
                  .Create(InsightsPublisher.HttpClientName));
        services.AddSingleton<InsightsPublisher>();
        // Resolving the existing singleton makes the hosted service and any code injecting
        // InsightsPublisher share one instance; AddHostedService<InsightsPublisher>() would create
        // a second, separate one.
        services.AddHostedService(sp => sp.GetRequiredService<InsightsPublisher>());
        return services;
    }

    /// <summary>
    /// Map the owner-link endpoints.
    /// </summary>
    public static void MapPosInsights(this IEndpointRouteBuilder app)
        => OwnerLinkEndpoints.MapOwnerLinkEndpoints(app);
}
