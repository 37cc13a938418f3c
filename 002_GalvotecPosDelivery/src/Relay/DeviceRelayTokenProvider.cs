using System.Net;
using System.Net.Http.Json;
using Galvotec.Pos.Delivery.Model;
using Galvotec.Pos.Delivery.Security;

namespace Galvotec.Pos.Delivery.Relay;

/// <summary>
/// Cihaz kimliğiyle imzalı istek (<see cref="DeviceAuth.CreateRequest"/>) gönderip relay token'ı alır;
/// token süresi dolana ya da <see cref="Invalidate"/> çağrılana kadar saklanır.
/// </summary>
public sealed class DeviceRelayTokenProvider : IRelayTokenProvider, IDisposable
{
    /// <summary>Token süresinin bu kadar öncesinde yenilenir.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);

    private readonly RelayClientOptions _options;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private RelayTokenResponse? _current;

    public DeviceRelayTokenProvider(RelayClientOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = options.HttpMessageHandlerFactory is { } factory ? new HttpClient(factory()) : new HttpClient();
    }

    public async Task<string> GetTokenAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_current is { } cached && cached.ExpiresAt - RenewBefore > DateTimeOffset.UtcNow)
                return cached.AccessToken;

            var request = DeviceAuth.CreateRequest(_options.DeviceId, _options.DeviceSecret, DateTimeOffset.UtcNow);
            using var response = await _http.PostAsJsonAsync(
                new Uri(_options.CloudBaseUrl, RelayHubContract.TokenPath), request, DeliveryJson.Options, ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new RelayAuthenticationException($"Relay cihaz kimliği reddedildi ({(int)response.StatusCode}).");
            response.EnsureSuccessStatusCode();
            var token = await response.Content.ReadFromJsonAsync<RelayTokenResponse>(DeliveryJson.Options, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token?.AccessToken))
                throw new InvalidOperationException("Relay token yanıtı boş.");
            _current = token;
            return token.AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Invalidate() => _current = null;

    public void Dispose()
    {
        _http.Dispose();
        _gate.Dispose();
    }
}
