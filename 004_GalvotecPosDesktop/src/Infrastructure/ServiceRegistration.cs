using CommunityToolkit.Mvvm.Messaging;
using Galvotec.Pos.Desktop.Services;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Pos.Desktop.Services.CustomerDisplay;
using Galvotec.Pos.Desktop.Services.Demo;
using Galvotec.Pos.Desktop.Services.Licensing;
using Galvotec.Pos.Desktop.Services.Purchasing;
using Galvotec.Pos.Desktop.Services.QrMenu;
using Galvotec.Pos.Desktop.Services.Realtime;
using Galvotec.Pos.Desktop.Services.Setup;
using Galvotec.Pos.Desktop.Services.Sound;
using Galvotec.Pos.Desktop.Services.Startup;
using Galvotec.Pos.Desktop.Services.Update;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using Microsoft.Extensions.DependencyInjection;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>Tüm istemci servisleri/ViewModel'leri — <c>KasaProgrami</c> tek giriş noktası.</summary>
public static class ServiceRegistration
{
    /// <summary>Tüm istemci servis/ViewModel kayıtları.</summary>
    public static IServiceCollection AddKasaProgrami(this IServiceCollection services, StartupOptions options,
                                                     System.Windows.Threading.Dispatcher dispatcher)
    {
        // The instance passed in is registered as is, so any service can take `StartupOptions` in
        // its constructor and see the same flags used here.
        services.AddSingleton(options);
        // The wrapper is built immediately around the dispatcher passed in, not by the container,
        // so every consumer of `IUiDispatcher` shares it.
        services.AddSingleton<IUiDispatcher>(new WpfUiDispatcher(dispatcher));

        // Çekirdek
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<ISessionContext, SessionContext>();
        services.AddSingleton<IConnectionMonitor, ConnectionMonitor>();
        services.AddSingleton<ICloudReachabilityProbe, CloudReachabilityProbe>();
        services.AddSingleton<ILicenseState, LicenseState>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IServerDiscovery, ServerDiscovery>();
        services.AddSingleton<IUpdateProgressSignal, UpdateProgressSignal>();
        services.AddSingleton<UpdateProgressViewModel>();
        services.AddSingleton<IClientCompatibility, ClientCompatibility>();
        services.AddSingleton<ServerFeatures>();

        // API + Realtime
        if (options.Demo)
        {
            // The credentials are built once, at registration time, from `baa.gaz` calls;
            // `Guid.Parse` throws here if the first value is not a GUID string.
            services.AddSingleton<IDeviceCredentialStore>(new InMemoryDeviceCredentialStore(
                new DeviceCredentials(Guid.Parse(baa.gaz.XC()), baa.gaz.Xc(), baa.gaz.XD())));
            services.AddSingleton<DemoRealtimeService>();
            // Forwarding to the concrete registration makes `IRealtimeService` and the
            // `DemoRealtimeService` handed to `DemoPosApi` one shared instance; a plain interface
            // mapping would create a second, separate object.
            services.AddSingleton<IRealtimeService>(sp => sp.GetRequiredService<DemoRealtimeService>());
            services.AddSingleton(sp =>
            {
                var api = new DemoPosApi(sp.GetRequiredService<ISessionContext>(), sp.GetRequiredService<DemoRealtimeService>(), true);
                // Every module is switched on and promotions are included in totals before the
                // first consumer receives the instance.
                api.EnableAllModules();
                api.PromotionsInTotals = true;
                return api;
            });
            // `IPosApi` and `IMenuBoardApi` both forward to the single `DemoPosApi`, so state
            // changed through one is visible through the other.
            services.AddSingleton<IPosApi>(sp => sp.GetRequiredService<DemoPosApi>());
            services.AddSingleton<IMenuBoardApi>(sp => sp.GetRequiredService<DemoPosApi>());
            services.AddSingleton<IRecoveryCodeStore, InMemoryRecoveryCodeStore>();
            // Demo modunda gerçek sağlık/servis kontrolü yapılmaz.
            services.AddSingleton<IStartupProbe, DemoStartupProbe>();
            services.AddSingleton<IServerServiceControl, DemoServerServiceControl>();
        }
        else
        {
            services.AddSingleton<IDeviceCredentialStore, DpapiDeviceCredentialStore>();
            services.AddSingleton<IRecoveryCodeStore, DpapiRecoveryCodeStore>();
            services.AddSingleton<IRealtimeService, SignalRRealtimeService>();
            services.AddSingleton<IStartupProbe, StartupProbe>();
            services.AddSingleton<IServerServiceControl, ServerServiceControl>();
            // The typed client makes `IPosApi` a transient resolved with an `HttpClient` from the
            // factory. An infinite handler lifetime means the primary handler built from
            // `ISettingsStore` is created once and never rotated.
            services.AddHttpClient<IPosApi, PosApiClient>()
                .ConfigurePrimaryHttpMessageHandler(sp => PosHttpHandlerFactory.Create(sp.GetRequiredService<ISettingsStore>()))
                .SetHandlerLifetime(System.Threading.Timeout.InfiniteTimeSpan);
            // The cast needs the resolved `IPosApi` to also implement `IMenuBoardApi`, otherwise
            // resolution throws `InvalidCastException`.
            services.AddTransient<IMenuBoardApi>(sp => (IMenuBoardApi)sp.GetRequiredService<IPosApi>());
        }

        services.AddSingleton<IMenuService, MenuService>();
        services.AddSingleton<IProductPhotoCache, ProductPhotoCache>();
        services.AddSingleton<ICustomerDisplayFeed, CustomerDisplayFeed>();
        services.AddSingleton<IDisplayMonitors, Win32DisplayMonitors>();
        services.AddSingleton<ICustomerDisplayService, CustomerDisplayService>();
        services.AddSingleton<IDialogHost, DialogHost>();
        services.AddSingleton<IDialogService, DialogService>();

        // ViewModel'ler: ShellViewModel tekil, diğerleri geçici.
        services.AddSingleton<ShellViewModel>();
        // The navigation host is the same singleton shell view model, not a separate instance.
        services.AddSingleton<INavigationHost>(sp => sp.GetRequiredService<ShellViewModel>());
        services.AddSingleton<INavigator, Navigator>();
        // INavigator <-> ISessionFlow döngü kırıcı.
        services.AddSingleton(sp => new Lazy<INavigator>(() => sp.GetRequiredService<INavigator>()));
        services.AddSingleton(sp => new Lazy<ISessionFlow>(() => sp.GetRequiredService<ISessionFlow>()));

        services.AddSingleton<IErrorHandler, ErrorHandler>();
        services.AddSingleton<IApprovalService, ApprovalService>();
        services.AddSingleton<ISessionFlow, SessionFlow>();
        services.AddSingleton<INotificationCenter, NotificationCenter>();
        services.AddSingleton<INotificationSummaryFeed, NotificationSummaryFeed>();
        services.AddSingleton<IClipboardService, WpfClipboardService>();
        services.AddSingleton<IShellLauncher, ShellLauncher>();
        services.AddSingleton<IDocumentPrinter, WpfDocumentPrinter>();
        SoundServiceRegistration.AddOrderSounds(services);
        LicensingUiSetup.AddLicensingUi(services);
        OrderSlipUiSetup.AddOrderSlipUi(services);
        QrMenuUiSetup.AddQrMenuUi(services);

        // The method group is used as the factory delegate, so `SalesMemory.Create` receives the
        // service provider and runs on first resolution.
        services.AddSingleton<ISalesMemory>(SalesMemory.Create);

        // The reporter is constructed by hand so that it gets the system time provider and a file
        // path under `AppPaths.Root`, joined from two `baa.gaz` parts.
        services.AddSingleton(sp => new ClientErrorReporter(
            sp.GetRequiredService<IPosApi>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ClientErrorReporter>>(),
            TimeProvider.System,
            Path.Combine(AppPaths.Root, baa.gaz.BAZ(), baa.gaz.BAz())));

        // Transient: each resolution yields a new `PageContext`.
        services.AddTransient<PageContext>();
        services.AddSingleton<ITerminalPairing, TerminalPairing>();
        services.AddTransient<StartupCheckViewModel>();
        services.AddTransient<SetupViewModel>();
        services.AddTransient<DeviceRegisterViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<LockViewModel>();
        services.AddTransient<FloorViewModel>();
        services.AddTransient<OrderViewModel>();
        services.AddTransient<PaymentViewModel>();
        services.AddTransient<DeliveryViewModel>();
        services.AddTransient<CashViewModel>();
        // Unlike the transient view models around it, this draft is one instance for the app
        // lifetime, so its state persists across resolutions.
        services.AddSingleton<DayCloseDraft>();
        services.AddTransient<ReportsViewModel>();
        services.AddExecReports();
        // İşletme (yönetim) sayfaları.
        services.AddTransient<AdminViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<PurchaseAssistantViewModel>();
        services.AddTransient<OrderPromotionsPanel>();
        services.AddTransient<HelpViewModel>();
        services.AddTransient<FirstSetupViewModel>();
        // Update services receive the same options, so their registrations can depend on the
        // startup flags.
        services.AddDesktopUpdates(options);

        // Returning the same collection allows call chaining.
        return services;
    }
}
