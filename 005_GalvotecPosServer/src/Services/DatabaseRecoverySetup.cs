/*
 * Registers the database recovery services with the dependency container. It binds
 * DatabaseRecoveryOptions from a configuration section and registers two singletons:
 * SqlServerRecoverySql as IRecoverySql and DatabaseRecovery as IDatabaseRecovery. The
 * DatabaseRecovery factory resolves IRecoverySql from the same container, so it receives the
 * SqlServerRecoverySql built here.
 */
using Microsoft.Extensions.Options;
using Galvotec.Pos.Server.Infrastructure;
using Galvotec.Pos.Server.Security;

namespace Galvotec.Pos.Server.Services;

public static class DatabaseRecoverySetup
{
    public static IServiceCollection AddPosDatabaseRecovery(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<DatabaseRecoveryOptions>(configuration.GetSection(RecoveryText.RecoverySection));
        // No timeout argument is passed, so the probe keeps its default connect timeout of five
        // seconds.
        services.AddSingleton<IRecoverySql>(sp => new SqlServerRecoverySql(
            sp.GetRequiredService<DatabaseConnectionInfo>(),
            sp.GetRequiredService<IDatabaseAdmin>(),
            sp.GetRequiredService<ILogger<SqlServerRecoverySql>>()));
        // The optional services are resolved with GetService, so if the uploader, cloud defaults,
        // startup state or maintenance mode is not registered, the constructor gets null. The
        // uploader is also passed as null when it does not implement ICloudBackupSource.
        services.AddSingleton<IDatabaseRecovery>(sp => new DatabaseRecovery(
            sp.GetRequiredService<DatabaseConnectionInfo>(),
            sp.GetRequiredService<BackupDirectory>(),
            sp.GetRequiredService<KeyStore>(),
            sp.GetRequiredService<BackupKeyRing>(),
            sp.GetRequiredService<IRecoverySql>(),
            sp.GetService<IBackupUploader>() as ICloudBackupSource,
            sp.GetService<CloudBackupDefaults>()?.BaseUrl,
            sp.GetRequiredService<IOptions<DatabaseRecoveryOptions>>().Value,
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<DatabaseRecovery>>(),
            sp.GetService<ServerStartupState>(),
            sp.GetService<MaintenanceMode>()));
        return services;
    }
}
