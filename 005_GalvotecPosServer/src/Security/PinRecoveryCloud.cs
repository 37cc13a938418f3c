using System.Net.Http.Json;
using Galvotec.Pos.Core.Common;
using Galvotec.Pos.Licensing.Client;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Protocol;
using Galvotec.Pos.Server.Integration.Licensing;
using ErrorCodes = Galvotec.Pos.Core.Common.ErrorCodes;

namespace Galvotec.Pos.Server.Security;

/// <summary>The cloud's answer on a recovery request: its state and, once approved, the verified grant.</summary>
public sealed record CloudGrantResult(string Status, PinRecoveryGrantPayload? Grant);

/// <summary>Registered when the server has no licence manager: the cloud recovery is not offered.</summary>
public sealed class UnavailablePinRecoveryCloud : IPinRecoveryCloud
{
    public bool IsAvailable => false;

    public Task<PinRecoveryStartResponse> StartAsync(string serverNonce, CancellationToken ct)
        => throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);

    public Task<CloudGrantResult> VerifyAsync(Guid requestId, string code, string serverNonce, CancellationToken ct)
        => throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);

    public Task<CloudGrantResult> StatusAsync(Guid requestId, string serverNonce, CancellationToken ct)
        => throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);
}

/// <summary>
/// The licence cloud's PIN recovery over the licensing HTTP client. Every call carries the device
/// request signed by the server licence; a grant is accepted only after it verifies against the
/// licence key ring, the request, the licence, the device and the server nonce.
/// </summary>
public sealed class HttpPinRecoveryCloud(HttpClient http, ServerLicense license, ILogger<HttpPinRecoveryCloud> logger)
    : IPinRecoveryCloud
{
    public bool IsAvailable => license.CanActivate && license.Current.License is not null;

    public async Task<PinRecoveryStartResponse> StartAsync(string serverNonce, CancellationToken ct)
    {
        var (_, response) = await PostAsync<PinRecoveryStartResponse>(PinRecoveryRoutes.Start,
            new PinRecoveryStartRequest { ServerNonce = serverNonce }, ct);
        return response;
    }

    public Task<CloudGrantResult> VerifyAsync(Guid requestId, string code, string serverNonce, CancellationToken ct)
        => GrantAsync(PinRecoveryRoutes.Verify, new PinRecoveryVerifyRequest { RequestId = requestId, Code = code },
            requestId, serverNonce, ct);

    public Task<CloudGrantResult> StatusAsync(Guid requestId, string serverNonce, CancellationToken ct)
        => GrantAsync(PinRecoveryRoutes.Status, new PinRecoveryStatusRequest { RequestId = requestId },
            requestId, serverNonce, ct);

    private async Task<CloudGrantResult> GrantAsync<TRequest>(string route, TRequest body, Guid requestId,
        string serverNonce, CancellationToken ct)
    {
        var (signed, response) = await PostAsync<PinRecoveryGrantResponse>(route, body, ct);
        if (response.Status == PinRecoveryStates.Rejected)
            throw new DomainException(Tr.Auth.PinRecoveryCloudCodeInvalid, response.RemainingAttempts ?? 0);
        if (response.Grant is null)
            return new CloudGrantResult(response.Status, null);

        var grant = PinRecoveryGrant.Verify(response.Grant, LicenseKeyRing.Default, requestId,
            signed.LicenseId, signed.DeviceId, serverNonce, DateTime.UtcNow, out var error);
        if (grant is null)
        {
            logger.LogWarning("PIN recovery grant refused: {Error}.", error);
            throw new DomainException(Tr.Auth.PinRecoveryTicketInvalid);
        }
        return new CloudGrantResult(response.Status, grant);
    }

    private async Task<(DeviceRequest Signed, TResponse Response)> PostAsync<TResponse>(string route, object body,
        CancellationToken ct)
    {
        var signed = license.CreateSignedDeviceRequest(route)
            ?? throw new DomainException(Tr.Auth.PinRecoveryCloudUnavailable);
        using var request = new HttpRequestMessage(HttpMethod.Post, route.TrimStart('/'))
        {
            Content = JsonContent.Create(body, body.GetType(), options: CanonicalJson.Options),
        };
        request.Headers.TryAddWithoutValidation(LicenseManager.DeviceRequestHeader,
            LicenseManager.EncodeDeviceRequestHeader(signed));

        HttpResponseMessage sent;
        try
        {
            sent = await http.SendAsync(request, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            logger.LogInformation("PIN recovery cloud unreachable ({Type}).", ex.GetType().Name);
            throw new DomainException(ErrorCodes.RecoveryOffline);
        }

        using var response = sent;
        if (!response.IsSuccessStatusCode)
        {
            logger.LogInformation("PIN recovery cloud answered {Status} on {Route}.", (int)response.StatusCode, route);
            throw new DomainException(ErrorCodes.RecoveryFailed);
        }
        var value = await response.Content.ReadFromJsonAsync<TResponse>(CanonicalJson.Options, ct)
            ?? throw new DomainException(ErrorCodes.RecoveryFailed);
        return (signed, value);
    }
}
