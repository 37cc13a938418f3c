/*
 * Registers the server's update machinery in the container and returns the same collection for
 * chaining. UpdateOptions are bound from the "Update" section. Singletons are added for the
 * install and data paths, the key ring, the state store, the safety and client probes, the backup
 * step and the launcher. A named HttpClient gets its primary handler from CloudTlsHandlerFactory.
 * A delegate builds the cloud client on demand and yields null when there is no signature header
 * or the cloud URL is not allowed. UpdateCoordinator is built from all of these and also runs as a
 * hosted service.
 */
using System.IO;
using Galvotec.Pos.Server.Integration;
using Galvotec.Pos.Server.Security;
using Galvotec.Pos.Server.Services;
using Galvotec.Pos.Server.Branch; // IBranchCloudSigner — ίδια υπογραφή με το licensing
using Galvotec.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Update;

/// <summary>
/// Καλωδίωση του coordinator ενημερώσεων και των βοηθητικών του υπηρεσιών.
/// </summary>
public static class UpdateSetup
{
    /// <summary>
    /// Το named HttpClient του updater (cloud + downloads).
    /// </summary>
    public const string HttpClientName = "galvotec-update";

    public static IServiceCollection AddPosUpdates(this IServiceCollection services,
                                                   IConfiguration configuration,
                                                   string? dataDirectory = null,
                                                   bool isService = true)
    {
        services.Configure<UpdateOptions>(configuration.GetSection(UpdateOptions.Section));

        services.AddSingleton(sp =>
        {
            UpdateOptions options = sp.GetRequiredService<IOptions<UpdateOptions>>().Value;
            UpdatePaths defaults = new();
            // A configured InstallRoot wins; otherwise the parent of the app's folder is used. For
            // example, a base directory of C:\Galvotec\Server\ is trimmed to C:\Galvotec\Server
            // and gives C:\Galvotec. If there is no parent, the UpdatePaths default is used.
            string installRoot = options.InstallRoot
                ?? Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))
                ?? defaults.InstallRoot;

            // Used as a service, or with no data directory, the default data root applies;
            // otherwise a subfolder is used, so dataDirectory D:\PosData gives D:\PosData\Update.
            string programDataRoot = options.ProgramDataRoot
                ?? (isService || string.IsNullOrWhiteSpace(dataDirectory)
                    ? defaults.ProgramDataRoot
                    : Path.Combine(dataDirectory, "Update"));

            return new UpdatePaths { InstallRoot = installRoot, ProgramDataRoot = programDataRoot };
        });

        services.AddSingleton(_ => UpdateKeyRing.Production());
        services.AddSingleton<UpdateStateStore>();
        services.AddSingleton<IUpdateSafetyProbe, DbUpdateSafetyProbe>();
        services.AddSingleton<IPreUpdateBackup, BackupManagerPreUpdateBackup>();
        services.AddSingleton<IUpdaterLauncher, UpdaterLauncher>();
        services.AddSingleton<IClientProgramProbe, ProcessClientProgramProbe>();

        // The primary handler comes from the hardened CloudTlsHandlerFactory.
        services.AddHttpClient(HttpClientName)
                .ConfigurePrimaryHttpMessageHandler(sp =>
                    sp.GetRequiredService<CloudTlsHandlerFactory>().Create(HttpClientName));

        // Without a signer or an allowed cloud there is no update source at all.
        services.AddSingleton<Func<IUpdateCloudClient>>(sp => () =>
        {
            // Everything in this delegate runs on each call, not at registration, so a null result
            // means there is no update source at that moment.
            IBranchCloudSigner signer = sp.GetRequiredService<IBranchCloudSigner>();

            // The signer is probed with a GET; a null header means it cannot sign requests.
            if (signer.CreateHeader(HttpMethod.Get.Method) is null)
            {
                return null; // no signature header ⇒ nowhere to connect
            }

            // Falls back to the licensing cloud when Update has no CloudBaseUrl of its own.
            string? baseUrl = sp.GetRequiredService<IOptions<UpdateOptions>>().Value.CloudBaseUrl
                ?? sp.GetRequiredService<IOptions<LicensingOptions>>().Value.CloudBaseUrl;

            // The URL check runs before the client is built, so no request is made to a cloud
            // that the TLS factory does not allow.
            if (!sp.GetRequiredService<CloudTlsHandlerFactory>().IsAllowedUrl(baseUrl))
            {
                return null;
            }

            HttpClient http = sp.GetRequiredService<IHttpClientFactory>().CreateClient(HttpClientName);
            // A trailing slash is trimmed before the API prefix is appended, so the base URL
            // carries exactly one separator before the prefix.
            http.BaseAddress = new Uri(baseUrl!.TrimEnd('/') + BranchLicenseProtocols.ApiPrefix);
            // Large installers: one request, one timeout.
            http.Timeout = TimeSpan.FromMinutes(30);

            // The signer's CreateHeader is passed as a delegate, so the client can create a header
            // for each request it makes.
            return new UpdateCloudClient(http, signer.CreateHeader);
        });

        // The coordinator is built by hand. The client probe is resolved with GetService, so it
        // may be null, while every other dependency must be resolvable in the container.
        services.AddSingleton(sp => new UpdateCoordinator(
            sp.GetRequiredService<IOptions<UpdateOptions>>(),
            sp.GetRequiredService<UpdatePaths>(),
            sp.GetRequiredService<UpdateStateStore>(),
            sp.GetRequiredService<Func<IUpdateCloudClient>>(),
            sp.GetRequiredService<UpdateKeyRing>(),
            sp.GetRequiredService<IUpdateSafetyProbe>(),
            sp.GetRequiredService<IPreUpdateBackup>(),
            sp.GetRequiredService<IUpdaterLauncher>(),
            sp.GetRequiredService<MaintenanceMode>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpdateCoordinator>>(),
            clientProgram: sp.GetService<IClientProgramProbe>()));

        // The hosted service resolves the singleton, so the background loop and any injected
        // UpdateCoordinator are one instance.
        services.AddHostedService(sp => sp.GetRequiredService<UpdateCoordinator>());

        return services;
    }
}
