using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Licensing.Client;

/// <summary>Communicates with the cloud license API. Errors are classified not by HTTP code but by the code in the error body.</summary>
public interface ILicenseCloudClient
{
    /// <summary>
    /// Failures come back in the result, with the error code taken from the response body where one
    /// is present.
    /// </summary>
    Task<CloudResult<LicenseResponse>> ActivateAsync(ActivationRequest request, CancellationToken ct = default);
    Task<CloudResult<LicenseResponse>> RefreshAsync(DeviceRequest request, CancellationToken ct = default);
    Task<CloudResult<StatusResponse>> StatusAsync(DeviceRequest request, CancellationToken ct = default);
    Task<CloudResult<OkResponse>> DeactivateAsync(DeviceRequest request, CancellationToken ct = default);

    /// <summary>POS precheck: the cloud checks whether a license already exists for the login and returns a verification ticket. The default implementation reports the call as unavailable.</summary>
    Task<CloudResult<LicenseClaimStartResponse>> StartClaimAsync(LicenseClaimStartRequest request, CancellationToken ct = default)
        => Task.FromResult(CloudResult<LicenseClaimStartResponse>.Fail(ErrorCodes.ServerError, MessageKeys.ClaimUnavailable));

    /// <summary>After confirming setup access (proving they are the business), exchange the ticket for a license response.</summary>
    Task<CloudResult<LicenseResponse>> VerifyClaimAsync(LicenseClaimVerifyRequest request, CancellationToken ct = default)
        => Task.FromResult(CloudResult<LicenseResponse>.Fail(ErrorCodes.ServerError, MessageKeys.ClaimUnavailable));
}
