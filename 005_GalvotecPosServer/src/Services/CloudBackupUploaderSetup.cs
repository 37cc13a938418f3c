/*
 * Registers the cloud backup uploader by binding its options, giving its named HTTP client a
 * primary handler from the TLS handler factory, and adding it as a singleton.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

public static class CloudBackupUploaderSetup
{
    public static IServiceCollection AddPosCloudBackupUploader(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<CloudBackupClientOptions>(configuration.GetSection(CloudBackupClientOptions.Section));

        services.AddHttpClient(CloudBackupUploader.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(sp =>
            {
                // The handler is built from the cloud server section name, not from the backup
                // client section bound above, and GetRequiredService throws if the factory is not
                // registered.
                return sp.GetRequiredService<CloudTlsHandlerFactory>().Create(CloudServerOptions.SectionName);
            });

        services.AddSingleton<IBackupUploader, CloudBackupUploader>();
        return services;
    }
}
