/*
 * Registers the server's integration services with dependency injection: secrets, cloud TLS,
 * licensing, the fiscal device stack, printing, delivery relay, loyalty and branch sync. Fiscal
 * options are bound, given path defaults and validated while registering, so bad configuration
 * stops startup before the container is built. One device-building delegate is shared by the
 * initial device and FiscalRuntime. Several background services are registered as singletons and
 * then forwarded as hosted services, so the injected object and the running worker are the same
 * instance. The host shutdown timeout is also raised so that fiscal jobs have time to finish.
 */
using System.Net.Sockets;
using Galvotec.Pos.Fiscal;
using Galvotec.Pos.Fiscal.EInvoice;
using Galvotec.Pos.Server.Integration.Delivery;
using Galvotec.Pos.Server.Integration.Fiscal;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Server.Integration.Loyalty;
using Galvotec.Pos.Server.Integration.Printing;
using Galvotec.Pos.Server.Branch;
using Galvotec.Pos.Server.Endpoints;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Plans;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration;

/// <summary>Fiskal cihaz, lisans, basım, teslimat, sadakat ve şube eşitlemesi bağlantıları.</summary>
public static class IntegrationSetup
{
    /// <summary>
    /// Lower bound, in seconds, for the host shutdown timeout set near the end of
    /// AddPosIntegrations.
    /// </summary>
    public const int MinShutdownSeconds = 40;

    public static void AddPosIntegrations(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment environment,
        string dataDirectory,
        string secretsDirectory)
    {
        services.AddSingleton(new DataDirectory(dataDirectory));
        // The development flag is true in Development or in the custom "DeployDev" environment,
        // and the logger is resolved only when the container first builds the secrets object.
        services.AddSingleton(_ => new IntegrationSecrets(secretsDirectory, dataDirectory,
            environment.IsDevelopment() || environment.IsEnvironment("DeployDev"),
            _.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IntegrationSecrets>>()));
        services.Configure<CloudTlsOptions>(configuration.GetSection("CloudTls"));
        services.AddSingleton<CloudTlsMonitor>();
        services.AddSingleton<CloudTlsHandlerFactory>();

        services.AddPosLicensing(configuration, environment, dataDirectory);

        // FİŞ-14: Fiskal konfigürasyon (environment override)
        var fiscal = new FiscalOptions();
        // Bind fills in only the keys that are present, so the two paths below fall back to files
        // under dataDirectory when they are empty or whitespace.
        configuration.GetSection("Fiscal").Bind(fiscal);
        if (string.IsNullOrWhiteSpace(fiscal.JournalPath))
            fiscal.JournalPath = Path.Combine(dataDirectory, "Fiscal", "journal.jsonl");
        if (string.IsNullOrWhiteSpace(fiscal.Connection.PairingStorePath))
            fiscal.Connection.PairingStorePath = Path.Combine(dataDirectory, "fiscal-pavo-pair.ecr");
        // Runs during registration, so an invalid fiscal configuration fails here, before any
        // service is resolved.
        FiscalDeviceFactory.Validate(fiscal);
        services.AddSingleton(fiscal);

        // Each call builds a new device with a new FiscalJournal on the options' journal path.
        // FiscalRuntime receives this same delegate, so it can build further devices the same way
        // as the first one.
        Func<FiscalOptions, IFiscalDevice> createDevice = options =>
            FiscalDeviceFactory.Create(options, new FiscalJournal(options.JournalPath!, 1000));
        // The registered IFiscalDevice wraps the device built from the same fiscal options
        // instance that is registered above.
        services.AddSingleton<IFiscalDevice>(_ =>
            new SwitchableFiscalDevice(createDevice(fiscal)));
        // The license flags are passed as lambdas, so ServerLicense is resolved and read at each
        // call rather than when FiscalRuntime is constructed.
        services.AddSingleton(sp => new FiscalRuntime(fiscal, sp.GetRequiredService<IFiscalDevice>(), sp.GetRequiredService<IntegrationSecrets>(),
            createDevice, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FiscalRuntime>>(),
            () => sp.GetRequiredService<ServerLicense>().IsTrial,
            () => sp.GetRequiredService<ServerLicense>().FiscalLinkClosed));
        services.AddSingleton<FiscalModeGuard>();

        // POS/KDS bağlantılarının yerel raf kataloğu (şubedeki BaglantiKatalogu dosyalarının eşdeğeri).
        services.AddConnectionsCenter(configuration);

        services.AddSingleton<IEInvoiceProvider, NoOpEInvoiceProvider>();
        // When the "FiscalRouting" section is missing, Get returns null and a default
        // FiscalRoutingOptions is registered in its place.
        services.AddSingleton(configuration.GetSection("FiscalRouting").Get<FiscalRoutingOptions>()
                              ?? new FiscalRoutingOptions());
        services.AddSingleton<PavoHostRelocator>();
        services.AddSingleton<IFiscalGateway, FiscalGateway>();
        services.AddSingleton<FiscalDocumentNoRefresher>();
        services.AddSingleton<FiscalReportRunner>();
        services.AddSingleton<DayAutoCloseRunner>();
        services.AddScoped<OrderFiscalizer>();

        // Paket limitleri + destek logu (deneme destek çağrıları).
        services.AddSingleton<PlanLimitService>();
        services.AddSingleton<TrialSupportRequests>();

        // Geçici paketlerin süre/donanım hakları — limit okuyan her hizmet bu hesaptan okur
        // (tek limit kaynağı; bkz. docs/aktivasyon-trial-anahtar-rotasyonu.md).
        services.AddSingleton<LicenseRightsService>();

        // Offline fiskal kuyruk koordinatörü
        services.AddScoped<FiscalReconciliationService>();
        services.AddHostedService<FiscalDeviceHostedService>();
        // FiscalJobOptions binds from the same "Fiscal" section as FiscalOptions above.
        services.Configure<FiscalJobOptions>(configuration.GetSection("Fiscal"));
        services.AddSingleton<FiscalJobRunner>();
        // Forwards the singleton, so the hosted service is the same object that other services
        // inject; AddHostedService<FiscalJobRunner>() on its own would create a second instance.
        services.AddHostedService(sp => sp.GetRequiredService<FiscalJobRunner>());

        // Kapanışta fiskal işlerin bitmesi için yeterli süre tanınır.
        var shutdownGrace = configuration.GetValue<int?>("Fiscal:ShutdownGraceSeconds")
            ?? new FiscalJobOptions().ShutdownGraceSeconds;
        services.Configure<Microsoft.Extensions.Hosting.HostOptions>(options =>
        {
            // Verilen gerçek değer kaybolmasın diye yalnız daha küçük değerler yükseltilir.
            var requiredTimeout = TimeSpan.FromSeconds(Math.Max(MinShutdownSeconds, Math.Max(0, shutdownGrace) + 15));
            // Only raises the timeout; a configured value that is already larger is kept.
            if (options.ShutdownTimeout < requiredTimeout) options.ShutdownTimeout = requiredTimeout;
        });

        // Fiş/mutfak/etiket basımı (ayrı süreç)
        services.AddSingleton(sp => new PrintingHost(
            Path.Combine(dataDirectory, AppPaths.PrintingSubdir),
            sp.GetRequiredService<PosEventPublisher>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PrintingHost>>())
        {
            // Paketin yazıcı limiti 0 ise önizleme zorlanır.
            PreviewOverride = () => sp.GetRequiredService<PlanLimitService>().PrinterLimit == 0,
        });
        services.AddSingleton<PrintingSettingsStore>();
        services.AddSingleton<PrinterSetupService>();
        services.AddSingleton<CupLabelSettingsStore>();
        services.AddSingleton<CupLabelService>();
        services.AddSingleton<IPrintGateway, PrintGateway>();
        services.AddScoped<DeliveryTicketService>();
        services.AddHostedService<PrintingHostedService>();

        // Dış kanal köprüsü & teslimat sihirbazı
        services.AddSingleton<DeliveryRelayHost>();
        // Relay consumers and the hosted service both resolve the single DeliveryRelayHost
        // instance.
        services.AddSingleton<IDeliveryRelay>(sp => sp.GetRequiredService<DeliveryRelayHost>());
        services.AddHostedService(sp => sp.GetRequiredService<DeliveryRelayHost>());
        services.AddSingleton<ChannelAvailabilitySync>();
        // Same forwarding pattern, so the availability sync that runs in the background is the
        // injected instance.
        services.AddHostedService(sp => sp.GetRequiredService<ChannelAvailabilitySync>());
        services.AddScoped<DeliveryOrderService>();
        services.AddScoped<CourierService>();

        // CRM sadakat & kupon
        services.AddHttpClient("loyalty-cloud").ConfigurePrimaryHttpMessageHandler(sp =>
            sp.GetRequiredService<CloudTlsHandlerFactory>().Create("loyalty-cloud"));
        services.AddSingleton<ILoyaltyClient, HttpLoyaltyClient>();
        services.AddScoped<LoyaltyService>();
        services.AddSingleton<LoyaltyCounterSettingsCache>();
        services.AddScoped<LoyaltyCounterTopUpService>();
        services.AddHostedService<LoyaltyPollingService>();

        // Şube-Bulut veri eşitlemesi · push kuyruğu + çekme döngüsü
        services.Configure<BranchSyncOptions>(configuration.GetSection("BranchSync"));
        services.AddSingleton<BranchSyncSignal>();
        services.AddSingleton<IBranchCloudSigner, LicenseBranchCloudSigner>();
        // As with "loyalty-cloud", the named client's primary handler comes from
        // CloudTlsHandlerFactory, keyed by the client name.
        services.AddHttpClient("branch-sync").ConfigurePrimaryHttpMessageHandler(sp =>
            sp.GetRequiredService<CloudTlsHandlerFactory>().Create("branch-sync"));
        services.AddSingleton<BranchSyncService>();
        // BranchSyncService runs as the background loop through this forwarding while staying
        // injectable as a singleton.
        services.AddHostedService(sp => sp.GetRequiredService<BranchSyncService>());
    }
}
