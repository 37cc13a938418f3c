/*
 * Sends each license action as one JSON POST to a route relative to the HttpClient's base address,
 * and turns every outcome into a CloudResult instead of throwing. The public methods differ only
 * in route and in request and response types, and all of them go through PostAsync. Transport
 * failures that the caller did not cancel become the network code, 429 becomes rate-limited, and
 * other non-2xx bodies are read as an ErrorResponse to get a code supplied by the server.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Licensing.Client;

/// <summary>
/// HttpClient-based implementation. Each action is a single call with no retry; on network failure return NetworkError.
/// The client timeout is capped at 30 seconds.
/// </summary>
public sealed class HttpLicenseCloudClient : ILicenseCloudClient
{
    private readonly HttpClient _http;

    public HttpLicenseCloudClient(HttpClient http)
    {
        _http = http;
        // This changes the shared HttpClient instance, so every user of it gets the cap; for
        // example, 100 s becomes 30 s, while shorter timeouts are kept.
        if (_http.Timeout > TimeSpan.FromSeconds(30))
            _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public Task<CloudResult<LicenseResponse>> ActivateAsync(ActivationRequest request, CancellationToken ct = default)
        => PostAsync<ActivationRequest, LicenseResponse>("activate", request, ct);
    public Task<CloudResult<LicenseResponse>> RefreshAsync(DeviceRequest request, CancellationToken ct = default)
        => PostAsync<DeviceRequest, LicenseResponse>("refresh", request, ct);
    public Task<CloudResult<StatusResponse>> StatusAsync(DeviceRequest request, CancellationToken ct = default)
        => PostAsync<DeviceRequest, StatusResponse>("status", request, ct);
    public Task<CloudResult<OkResponse>> DeactivateAsync(DeviceRequest request, CancellationToken ct = default)
        => PostAsync<DeviceRequest, OkResponse>("deactivate", request, ct);
    public Task<CloudResult<LicenseClaimStartResponse>> StartClaimAsync(LicenseClaimStartRequest request, CancellationToken ct = default)
        => PostAsync<LicenseClaimStartRequest, LicenseClaimStartResponse>("claim-start", request, ct);
    public Task<CloudResult<LicenseResponse>> VerifyClaimAsync(LicenseClaimVerifyRequest request, CancellationToken ct = default)
        => PostAsync<LicenseClaimVerifyRequest, LicenseResponse>("claim-verify", request, ct);

    private async Task<CloudResult<TRes>> PostAsync<TReq, TRes>(string route, TReq request, CancellationToken ct)
    {
        HttpResponseMessage sent;
        try
        {
            // Trimming the slash keeps the route relative, so it is appended to the base address
            // path instead of resolving from the host root. A timeout arrives as
            // TaskCanceledException while ct is not cancelled, so it counts as a network error;
            // when the caller cancels, the exception propagates.
            sent = await _http.PostAsJsonAsync(route.TrimStart('/'), request, CanonicalJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Network unreachable — not a rule failure. Policy decides whether to block or continue.
            return CloudResult<TRes>.Fail(ErrorCodes.Network, Messages.Get(MessageKeys.ErrNetwork));
        }

        // Disposes the response on every return path below.
        using var response = sent;
        try
        {
            if (response.IsSuccessStatusCode)
            {
                TRes? data = await response.Content.ReadFromJsonAsync<TRes>(CanonicalJson.Options, ct).ConfigureAwait(false);
                // A literal JSON null body deserializes to null and is reported as an invalid
                // response, not as Ok(null).
                return data is null
                    ? CloudResult<TRes>.Fail(ErrorCodes.ServerError, Messages.Get(MessageKeys.ErrServerResponseInvalid))
                    : CloudResult<TRes>.Ok(data);
            }

            // This is checked before any body is read, so rate limiting is classified whatever the
            // body says.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return CloudResult<TRes>.Fail(ErrorCodes.RateLimited, Messages.Get(MessageKeys.ErrRateLimited));

            // A non-2xx body still gets a shot at classification before falling back to a generic server error.
            ErrorResponse? apiError = null;
            try
            {
                // If the body cannot be read as an ErrorResponse, apiError stays null.
                apiError = await response.Content.ReadFromJsonAsync<ErrorResponse>(CanonicalJson.Options, ct).ConfigureAwait(false);
            }
            catch (JsonException) { /* body isn't ours — treated as a plain server error */ }
            catch (NotSupportedException) { }

            // Only a non-empty code counts as classified; otherwise the numeric status, such as
            // 503, goes into the generic message.
            return apiError is { Code.Length: > 0 }
                ? CloudResult<TRes>.Fail(apiError.Code, apiError.Message, apiError.ServerTime)
                : CloudResult<TRes>.Fail(ErrorCodes.ServerError, Messages.Format(MessageKeys.ErrServerStatus, (int)response.StatusCode));
        }
        catch (JsonException)
        {
            // Reached when a 2xx body is malformed JSON.
            return CloudResult<TRes>.Fail(ErrorCodes.ServerError, Messages.Get(MessageKeys.ErrServerResponseInvalid));
        }
    }
}
