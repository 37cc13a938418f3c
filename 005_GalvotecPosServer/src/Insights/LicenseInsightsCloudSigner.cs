using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Insights;

/// <summary>
/// Signs Insights requests with the embedded <see cref="ServerLicense"/>: a signed device request for the route,
/// encoded as a header value, or null when no signed request can be created.
/// </summary>
public sealed class LicenseInsightsCloudSigner : IInsightsCloudSigner
{
    private readonly ServerLicense license;

    public LicenseInsightsCloudSigner(ServerLicense license) => this.license = license;

    /// <summary>
    /// Null means no signed request could be created for the route.
    /// </summary>
    public string? CreateHeader(string route)
    {
        var request = license.CreateSignedDeviceRequest(route);
        return request is null ? null : Galvotec.Pos.Licensing.Client.LicenseManager.EncodeDeviceRequestHeader(request);
    }
}
