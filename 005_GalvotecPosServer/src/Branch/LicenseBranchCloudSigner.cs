/*
 * Signs a route with the server license to build the header for branch-to-cloud requests, then
 * encodes it; returns null when the license produces no signed request.
 */
using Galvotec.Pos.Server.Integration.Licensing;

namespace Galvotec.Pos.Server.Branch;

/// <summary>Şube→bulut isteklerine cihaz lisansıyla imzalanmış istek başlığını üreten uygulama.</summary>
public sealed class LicenseBranchCloudSigner : IBranchCloudSigner
{
    private readonly ServerLicense _license;
    public LicenseBranchCloudSigner(ServerLicense license) => _license = license;

    public string? CreateHeader(string route)
    {
        var request = _license.CreateSignedDeviceRequest(route);
        return request is null ? null : Galvotec.Pos.Licensing.Client.LicenseManager.EncodeDeviceRequestHeader(request);
    }
}
