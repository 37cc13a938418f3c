using System.IO;
using System.Security.Cryptography;
using Galvotec.Pos.Licensing;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Evaluation;
using Galvotec.Pos.Licensing.Hardware;
using Galvotec.Pos.Licensing.Storage;
using Galvotec.Pos.Server.Realtime;
using Galvotec.Pos.Server.Security;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Licensing;

/// <summary>
/// The POS-server licensing composition root. Registers the shared <see cref="LicenseManager"/>,<br/>
/// <see cref="ILicenseGuard"/>, <see cref="ServerLicense"/>, the background license refresh,<br/>
/// the cloud <see cref="IStoreClient"/>, the anti-tamper monitor and the integrity startup check.
/// </summary>
public static class LicensingSetup
{
    /// <summary>The named <see cref="HttpClient"/> for the <b>licensing service</b>.</summary>
    public const string HttpClientName = "galvotec-licensing";

    /// <summary>The named <see cref="HttpClient"/> for the <b>store service</b>.</summary>
    public const string StoreHttpClientName = "galvotec-store";

    /// <param name="dataDirectory">The POS server's data directory (license store, update staging).</param>
    public static void AddPosLicensing(this IServiceCollection services,
        IConfiguration configuration, IHostEnvironment environment, string dataDirectory)
    {
        // The options are bound once here for the registrations below, so the URLs, mode and
        // purchase template are fixed at startup, while Configure keeps IOptions bound for
        // consumers such as the refresh service.
        var options = configuration.GetSection(LicensingOptions.SectionName).Get<LicensingOptions>() ?? new LicensingOptions();
        services.Configure<LicensingOptions>(configuration.GetSection(LicensingOptions.SectionName));

        // Anti-tamper monitor: reports its signals to the LicenseManager when one is registered,
        // and re-evaluates the license when a kill is requested.
        services.AddSingleton(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<TamperMonitor>>();
            // GetService rather than GetRequiredService: without a registered LicenseManager the
            // monitor is built with no signal callback instead of failing.
            var manager = sp.GetService<LicenseManager>();
            return new TamperMonitor(
                logger,
                manager is not null ? manager.ReportTamperSignals : null,
                afterChange: async () =>
                {
                    // ServerLicense is resolved only when a kill is requested, not when the
                    // monitor is built.
                    var license = sp.GetRequiredService<ServerLicense>();
                    await license.ReevaluateAsync();
                },
                enforce: !TamperMonitor.IsDebugBuild);
        });
        services.AddHostedService<IntegrityStartupService>();

        // The host's own per-IP guard for unauthenticated phantom-PIN attempts.
        services.AddSingleton<PhantomPinAttempts>();

        services.AddSingleton(new LicenseRuntime("pos-server"));

        // The two cloud services over the shared outbound TLS transport.
        services.AddHttpClient(HttpClientName, c =>
        {
            c.BaseAddress = new Uri(options.CloudBaseUrl.TrimEnd('/') + "/");
            c.Timeout = TimeSpan.FromSeconds(30);
        }).ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<CloudTlsHandlerFactory>().Create(LicensingOptions.SectionName)); // licensing child

        // Both clients get their primary handler from the same factory call with the licensing
        // section name, so they share one TLS configuration.
        services.AddHttpClient(StoreHttpClientName, c =>
        {
            c.BaseAddress = new Uri(options.StoreBaseUrl.TrimEnd('/') + "/");
            c.Timeout = TimeSpan.FromSeconds(30);
        }).ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<CloudTlsHandlerFactory>().Create(LicensingOptions.SectionName)); // store child

        services.AddSingleton(sp =>
        {
            // License state lives under the data directory.
            var stateDirectory = Path.Combine(dataDirectory, "licensing");
            // Off Windows the protector keeps the state and device key as they are, so only the
            // owner may list, read or write their folder (as KeyStore does for the server keys).
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Directory.CreateDirectory(stateDirectory).FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var keyStore = sp.GetRequiredService<KeyStore>();
            // LocalMachine scope lets any account on the same machine unprotect the state, so the
            // license survives a change of service account.
            var dpapi = new DpapiSecretProtector(DataProtectionScope.LocalMachine, "licensing-state");
            // The 32-byte key is created on first use and reused afterwards; changing its name or
            // length would leave previously stored state unreadable.
            var protection = Convert.ToBase64String(keyStore.GetOrCreate(LicenseStoreNames.DeviceIdentityProtectionPurposeKeyName, 32));

            var secureStores = new List<ISecureStateStore>
            {
                new FileSecureStateStore(stateDirectory, dpapi, protection,
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.FileSecureStateLog)),
            };
            // The registry store is added only on Windows; elsewhere the composite holds the file
            // store alone.
            if (OperatingSystem.IsWindows())
            {
                secureStores.Add(new RegistrySecureStateStore(dpapi, protection,
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.RegistrySecureStateLog)));
            }

            // The LicenseManager is built lazily on first resolve, so the key store, HTTP clients
            // and hardware sources are only touched then.
            return new LicenseManager(
                new LicenseManagerOptions
                {
                    Role = LicenseStoreNames.PosRole,
                    AppVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                    AppChannel = ReleaseChannel.Stable,
                    KeyRing = LicenseKeyRing.Default,
                },
                new FileLicenseStore(stateDirectory),
                new CompositeSecureStateStore(secureStores,
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.CompositeSecureStateLog)),
                deviceKeyStore: new WindowsDeviceKeyStore(Path.Combine(stateDirectory, LicenseStoreNames.DeviceIdentityFileName), dpapi,
                    purpose: LicenseStoreNames.PosRole,
                    interactiveEnroll: true,
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.DeviceKeyLog)),
                hardwareInfoSource: new WindowsHardwareInfoSource(sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.HardwareProviderLog)),
                hardwareKeyProvider: new UsbFileKeyProvider(new WindowsUsbDriveEnumerator(sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.UsbEnumeratorLog)), LicenseKeyRing.Default, sp.GetRequiredService<ILoggerFactory>().CreateLogger(LicenseStoreNames.UsbKeyLog)),
                cloudClient: new HttpLicenseCloudClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient(HttpClientName)),
                clock: SystemClock.Instance,
                logger: sp.GetRequiredService<ILogger<LicenseManager>>(),
                trialClient: new HttpTrialCloudClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient(StoreHttpClientName)));
        });

        // The guard reads the LicenseManager snapshot with the default clock and grace settings.
        services.AddSingleton<ILicenseGuard>(sp => new LicenseGuard(sp.GetRequiredService<LicenseManager>().Snapshot));
        // HubConnectionRegistry is optional and may be null.
        services.AddSingleton(sp => new ServerLicense(
            sp.GetRequiredService<ILicenseGuard>(),
            sp.GetRequiredService<LicenseRuntime>(),
            sp.GetRequiredService<PosEventPublisher>(),
            sp.GetRequiredService<ILogger<ServerLicense>>(),
            sp.GetRequiredService<LicenseManager>(),
            sp.GetService<HubConnectionRegistry>())
        {
            PurchaseUrlTemplate = options.PurchaseUrlTemplate,
            // The fiscal device identity, resolved per check; null when no fiscal runtime is registered.
            FiscalDeviceSource = () => sp.GetService<Integration.Fiscal.FiscalRuntime>() is { } fiscal
                ? Integration.Fiscal.FiscalDeviceIdentity.Resolve(fiscal, sp.GetService<Galvotec.Pos.Fiscal.IFiscalDevice>())
                : null,
        });

        // The cloud store API over the same outbound/TLS transport.
        services.AddSingleton<IStoreClient>(sp => new HttpStoreClient(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(StoreHttpClientName),
            sp.GetRequiredService<ServerLicense>(),
            sp.GetRequiredService<ILogger<HttpStoreClient>>()));

        // Background license refresh.
        services.AddHostedService<LicenseRefreshService>();

        // The mode is compared case-insensitively, so "monitor" also matches.
        if (string.Equals(options.Mode, LicensingOptions.Modes.Monitor, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Licensing: evaluation ONLY (Licensing:Mode=Monitor) — nothing is blocked.");
        }
    }
}
