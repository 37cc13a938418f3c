using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Update;
using Galvotec.Update;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Services;

/// <summary>Names DatabaseAdmin reads from the update setup.</summary>
public static class AdminTasks
{
    /// <summary>The installed component whose folder the updater runs a database request from.</summary>
    public const string UpdateComponent = "server";
}

/// <summary>Values of <see cref="UpdateOptions.ApplyMode"/> that DatabaseAdmin reads.</summary>
public static class UpdateApplyModes
{
    /// <summary>The updater is switched off, so no request can be handed to it.</summary>
    public const string Off = "off";
}

/// <summary>
/// Registers the database admin as a singleton: it restores directly when this process may, and
/// otherwise hands the request to the updater that the update setup registers.
/// </summary>
public static class DatabaseAdminSetup
{
    public static IServiceCollection AddPosDatabaseAdmin(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<DatabaseAdminOptions>(configuration.GetSection(DatabaseAdminOptions.Section));
        services.AddSingleton<IDatabaseAdmin>(sp => new DatabaseAdmin(
            sp.GetRequiredService<DatabaseConnectionInfo>(),
            sp.GetRequiredService<KeyStore>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<DatabaseAdmin>>(),
            sp.GetService<UpdatePaths>(),
            sp.GetService<IUpdaterLauncher>(),
            sp.GetService<IOptions<UpdateOptions>>()?.Value,
            sp.GetRequiredService<IOptions<DatabaseAdminOptions>>().Value));
        return services;
    }
}
