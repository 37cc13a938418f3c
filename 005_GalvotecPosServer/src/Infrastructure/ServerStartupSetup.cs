using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Galvotec.Pos.Server.Services;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// DI registrace startup puta: stav startu, nastaveni inicializace, sonda databaze a
/// <see cref="ServerInitializer"/>; aplikacni hostovane sluzby lze odlozit az za koordinator startu.
/// </summary>
public static class ServerStartupSetup
{
    public static void AddPosStartup(
        this IServiceCollection services, IConfiguration configuration,
        ServerInitializerSettings settings)
    {
        // Binds the startup options section so the database probe can resolve
        // IOptions<StartupOptions> later.
        services.Configure<StartupOptions>(configuration.GetSection(StartupOptions.Section));
        services.AddSingleton(sp => new ServerStartupState(sp.GetRequiredService<TimeProvider>()));
        // Instance z Program.cs, ne nove vytvorena z konfigurace.
        services.AddSingleton(settings);
        // The probe uses the connection string from the passed settings instance, not from
        // configuration, so both always agree.
        services.AddSingleton<IDatabaseProbe>(sp => settings.Database.IsSqlite
            ? new SqliteDatabaseProbe(settings.ConnectionString)
            : new SqlDatabaseProbe(settings.ConnectionString, sp.GetRequiredService<IOptions<StartupOptions>>()));
        services.AddSingleton<IServerInitializer, ServerInitializer>();
    }

    /// <summary>
    /// Registruje <see cref="StartupCoordinator"/> jako hostovanou sluzbu. V blokujicim rezimu
    /// (z konfigurace, jinak v prostredi Test) jde koordinator na prvni misto a ostatni sluzby
    /// startuji po nem; jinak se aplikacni hostovane sluzby odlozi do <see cref="DeferredHostedServices"/>
    /// a koordinator se prida na konec.
    /// </summary>
    public static void DeferApplicationHostedServices(
        this IServiceCollection services, IConfiguration configuration, IHostEnvironment environment)
    {
        // An explicit config value wins; when the key is absent, blocking mode is on only in the
        // Test environment.
        var blocking = configuration.GetValue<bool?>($"{StartupOptions.Section}:{nameof(StartupOptions.Blocking)}")
                       ?? environment.IsEnvironment("Test");
        // Koordinator je IHostedService; singleton, aby se na nej dalo odkazat i odjinud.
        services.AddSingleton<StartupCoordinator>();
        // Resolving through the concrete singleton keeps the hosted service and any direct
        // injection on one shared instance.
        var coordinator = ServiceDescriptor.Singleton<IHostedService>(sp => sp.GetRequiredService<StartupCoordinator>());

        if (blocking)
        {
            services.AddSingleton(new DeferredHostedServices { Blocking = true });
            // The host starts hosted services in registration order, so index 0 makes the
            // coordinator run before every other service.
            services.Insert(0, coordinator);   // prvni: vse ostatni startuje az po nem
            return;
        }

        // Defer pulls the matching application hosted services out of the collection, so the host
        // does not start them itself.
        var deferred = DeferredHostedServices.Defer(services, DeferredHostedServices.IsApplicationService);

        services.AddSingleton(deferred);
        // Added after the deferral so the coordinator itself is never caught by it and is
        // registered last.
        services.Add(coordinator);
    }
}
