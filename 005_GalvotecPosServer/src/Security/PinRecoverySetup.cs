using System.Net.Http;
using Galvotec.Pos.Server.Integration.Licensing;
using Galvotec.Pos.Licensing.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// Registers PIN recovery — the forgotten-PIN email code. The ticket store is
/// in-memory and process-wide, and the cloud client keys off the server
/// license.
/// </summary>
public static class PinRecoverySetup
{
    /// <summary>
    /// Call once at startup; the cloud client is chosen from whether a license manager is
    /// registered when it is first resolved.
    /// </summary>
    public static IServiceCollection AddPinRecovery(this IServiceCollection services)
    {
        // Singleton: issued codes must survive across requests.
        services.AddSingleton<PinRecoveryTickets>();
        // Hosted without a license there is nothing to key the cloud link
        // off — an unavailable client is registered instead.
        services.AddSingleton<IPinRecoveryCloud>(sp =>
            sp.GetService<LicenseManager>() is null
                ? new UnavailablePinRecoveryCloud()
                : new HttpPinRecoveryCloud(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient(LicensingSetup.HttpClientName),
                    sp.GetRequiredService<ServerLicense>(),
                    sp.GetRequiredService<ILogger<HttpPinRecoveryCloud>>()));
        // One per HTTP request.
        services.AddScoped<PinRecoveryService>();
        // Returns the same collection so registrations can be chained.
        return services;
    }
}
