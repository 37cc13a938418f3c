/*
 * Registers the QR menu feature in the service container: options bound from the QrMenu
 * configuration section, a named cloud HTTP client, file, queue and data-source singletons, a
 * publisher that also runs as a background service, and a per-request QrMenuService, followed by
 * the request and menu board registrations.
 */
using System.Net.Http.Headers;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galvotec.Pos.Server.QrMenu;

public static class QrMenuSetup
{
    public static IServiceCollection AddPosQrMenu(
        this IServiceCollection services, IConfiguration configuration, string dataDirectory)
    {
        services.Configure<QrMenuOptions>(configuration.GetSection(QrMenuOptions.Section));

        // The client's primary handler comes from CloudTlsHandlerFactory, keyed by the same
        // section name as the options.
        services.AddHttpClient(QrMenuCloudClient.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<CloudTlsHandlerFactory>()
                .Create(QrMenuOptions.Section));

        services.AddSingleton(new QrMenuImageFiles(dataDirectory));
        services.AddSingleton<QrMenuSignal>();
        services.AddSingleton<QrMenuLicense>();
        services.AddSingleton<QrMenuCloudClient>();
        // The interface resolves to the concrete singleton, so both share one client instance.
        services.AddSingleton<IQrMenuCloudClient>(sp => sp.GetRequiredService<QrMenuCloudClient>());
        services.AddSingleton<IQrMenuRepository, DbQrMenuRepository>();
        services.AddSingleton<IQrMenuSource, DbQrMenuSource>();
        services.AddSingleton<IQrTableKeyProvider, KeyStoreTableKeyProvider>();
        services.AddSingleton<IQrThumbnailSource>(new PosProductImageThumbnails(dataDirectory));
        // An implementation registered before this call is kept; otherwise the no-op campaign
        // source is used.
        services.TryAddCampaignSource();
        services.AddSingleton<QrMenuImageQueue>();
        services.AddSingleton<QrMenuPublisher>();
        // Resolving the registered singleton makes the background publisher and the injected
        // publisher the same object.
        services.AddHostedService(sp => sp.GetRequiredService<QrMenuPublisher>());
        services.AddScoped<QrMenuService>();
        QrMenuRequestEndpoints.AddPosQrMenuRequests(services);

        MenuBoard.MenuBoardEndpoints.AddPosMenuBoard(services, configuration);
        return services;
    }

    /// <summary>`IQrMenuCampaignSource` için kayıtlı bir impl yoksa no-op impl ile doldurur.</summary>
    private static void TryAddCampaignSource(this IServiceCollection services)
        => services.TryAddSingleton<IQrMenuCampaignSource, NoQrCampaigns>();
}
