using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Registers the till's own updates; demo mode has no updater.</summary>
public static class DesktopUpdatesSetup
{
    public static IServiceCollection AddDesktopUpdates(this IServiceCollection services, StartupOptions options)
    {
        services.AddSingleton<IUpdateReminder, UpdateReminder>();
        if (options.Demo) return services;
        services.AddSingleton<IUpdateTaskTrigger, UpdateTaskTrigger>();
        services.AddSingleton<DesktopUpdateAgent>();
        services.AddSingleton<IUpdateNotice>(sp => sp.GetRequiredService<DesktopUpdateAgent>());
        services.AddHostedService(sp => sp.GetRequiredService<DesktopUpdateAgent>());
        services.AddSingleton<IStartupUpdateGate, StartupUpdateGate>();
        return services;
    }
}
