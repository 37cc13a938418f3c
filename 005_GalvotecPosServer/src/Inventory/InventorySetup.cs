/*
 * Registers the inventory services, the stock alert pipeline and the expiry alert service in
 * dependency injection, and returns the same collection so that calls can be chained. The alert
 * monitor and the expiry service are singletons that also run as hosted services.
 */
using Galvotec.Pos.Data.Inventory;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Inventory;

public static class InventorySetup
{
    public static IServiceCollection AddPosInventory(this IServiceCollection services, IHostEnvironment environment)
    {
        services.AddScoped<IStockConsumptionPolicy, LicenseStockConsumptionPolicy>();
        services.AddScoped<InventoryService>();
        services.AddScoped<StockMenuService>();
        services.AddScoped<InventoryQueries>();
        // The trust flag is true only when the host environment is Development or the one named by
        // Env.Local.
        services.AddSingleton(new MenuPackageTrust(environment.IsDevelopment() || environment.IsEnvironment(Env.Local)));
        services.AddScoped<BranchService>();

        // Min stok altı bildirimi (event-driven, channel queue).
        services.AddSingleton<StockAlertMonitor>();
        // Resolving the registered singleton means the code that calls Enqueue and the background
        // loop share one channel. Registering the type directly as a hosted service would create a
        // second instance.
        services.AddHostedService(sp => sp.GetRequiredService<StockAlertMonitor>());
        services.AddSingleton<StockAlertsCache>();

        // Ortak stok etkileme (satış/iade/iptal).
        services.AddSingleton<StockMovementInterceptor>();

        // Son kullanma tarihi yaklaşan stok uyarıları
        services.AddOptions<StockExpiryAlertOptions>().BindConfiguration(StockExpiryAlertOptions.Section);
        services.AddSingleton<StockExpiryAlertService>();
        services.AddHostedService(sp => sp.GetRequiredService<StockExpiryAlertService>());

        return services;
    }
}
