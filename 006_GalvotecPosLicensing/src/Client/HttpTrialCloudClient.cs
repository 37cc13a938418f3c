using System.Net.Http.Json;
using Galvotec.Pos.Licensing.Crypto;
using Galvotec.Pos.Licensing.Protocol;

namespace Galvotec.Pos.Licensing.Client;

/// <summary>
/// Deneme/kayıt uçlarını konuşan HTTP istemcisi. Gövde kanonik JSON
/// (<see cref="CanonicalJson.Options"/>). Hatalar zarf kodlarıyla — her zaman
/// <see cref="CloudResult{T}"/> olarak döner.</summary>
public interface ITrialCloudClient
{
    Task<CloudResult<TrialOtpResponse>> SendOtpAsync(
        TrialOtpRequest request, CancellationToken ct = default);

    Task<CloudResult<TrialStartResponse>> StartAsync(
        TrialStartRequest request, CancellationToken ct = default);

    /// <summary>E-posta OTP. Varsayılan uygulama hata döner: eski
    /// test/uyumluluk uygulamaları yeni endpoint'i uygulamak zorunda
    /// değildir.</summary>
    Task<CloudResult<TrialOtpEmailResponse>> SendOtpEmailAsync(
        TrialOtpEmailRequest request, CancellationToken ct = default)
        => Task.FromResult(CloudResult<TrialOtpEmailResponse>.Fail(
            ErrorCodes.NotConfigured, Messages.Get(MessageKeys.ErrNetwork)));
}

/// <summary>HttpClient üzerinden deneme uç noktası istemcisi.
/// /trial/start geçici hatalarda (ağ / sunucu) <see cref="StartRetryDelays"/>
/// beklemeleriyle yeniden denenir; tüm denemeler aynı idempotency anahtarını
/// kullanır.</summary>
public sealed class HttpTrialCloudClient : ITrialCloudClient
{
    /// <summary>Her isteğe uygulanan üst sınır (bağlı
    /// <see cref="CancellationTokenSource"/> ile): zaman aşımı olmadan yanıt
    /// dönmeyen istek sonsuza asılı kalır. Üretim: 45 s. Yeniden denemeler
    /// toplamda bu süreyi aşabilir (bkz. <see cref="StartAsync"/>).</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(45);

    /// <summary>/trial/start için yeniden deneme beklemeleri (2 s, 4 s);
    /// testler farklı süreler enjekte edebilir.</summary>
    internal static IReadOnlyList<TimeSpan> StartRetryDelays { get; set; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];

    private readonly HttpClient _http;

    /// <summary>
    /// The HttpClient must have a BaseAddress: routes are sent relative with the leading slash
    /// trimmed, so a base path like "/api/" is kept.
    /// </summary>
    public HttpTrialCloudClient(HttpClient http)
    {
        _http = http;
        // HttpClient zaman aşımı istek sınırından kısa olmasın (sonsuz ise dokunulmaz).
        if (_http.Timeout != Timeout.InfiniteTimeSpan && _http.Timeout < RequestTimeout)
            _http.Timeout = RequestTimeout;
    }

    public Task<CloudResult<TrialOtpResponse>> SendOtpAsync(
        TrialOtpRequest request, CancellationToken ct = default)
        => SendAsync<TrialOtpRequest, TrialOtpResponse>(TrialRoutes.SendOtp, request, null, ct);

    public Task<CloudResult<TrialOtpEmailResponse>> SendOtpEmailAsync(
        TrialOtpEmailRequest request, CancellationToken ct = default)
        => SendAsync<TrialOtpEmailRequest, TrialOtpEmailResponse>(
            TrialRoutes.SendOtpEmail, request, null, ct);

    public async Task<CloudResult<TrialStartResponse>> StartAsync(
        TrialStartRequest request, CancellationToken ct = default)
    {
        // Without a caller key, one is derived from the challenge id in "N" form, so every retry
        // and any later call for the same challenge send the same key.
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            request = request with
            {
                IdempotencyKey = TrialRoutes.IdempotencyHeader
                    + request.ChallengeId.ToString("N")
            };

        var result = await SendAsync<TrialStartRequest, TrialStartResponse>(
            TrialRoutes.Start, request, request.IdempotencyKey, ct).ConfigureAwait(false);

        // yalnız geçici hatalarda (ağ / sunucu) aynı anahtarla yeniden denenir
        foreach (var delay in StartRetryDelays)
        {
            // Only network and server failures are retried; a success or any envelope code (such
            // as rate limit or a rejected code) returns at once. With the default delays that is
            // at most three attempts.
            if (result.Success || (result.ErrorCode != ErrorCodes.Network
                                   && result.ErrorCode != ErrorCodes.ServerError))
                break;
            // Cancelling the caller token during this wait throws instead of returning a result.
            // Each retry gets its own RequestTimeout, so three attempts plus 6 s of waiting can
            // exceed 45 s in total.
            await Task.Delay(delay, ct).ConfigureAwait(false);
            result = await SendAsync<TrialStartRequest, TrialStartResponse>(
                TrialRoutes.Start, request, request.IdempotencyKey, ct).ConfigureAwait(false);
        }
        return result;
    }

    private async Task<CloudResult<TRes>> SendAsync<TReq, TRes>(
        string route, TReq request, string? idempotencyKey, CancellationToken ct)
    {
        // bağlı token + RequestTimeout sınırı: yanıt dönmeyen istek uygulamayı dondurmasın
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts before sending, so the 45 s also covers reading the body.
        cts.CancelAfter(RequestTimeout);
        HttpResponseMessage response;
        try
        {
            // HttpRequestMessage yeniden kullanılamaz; her deneme taze (gövde + başlıklar da)
            using var message = new HttpRequestMessage(HttpMethod.Post, route.TrimStart('/'))
            {
                Content = JsonContent.Create(request, options: CanonicalJson.Options),
            };
            // A null or empty key adds no header, which is why only the start call sends it.
            if (!string.IsNullOrEmpty(idempotencyKey))
                message.Headers.TryAddWithoutValidation(
                    TrialRoutes.IdempotencyHeader, idempotencyKey);
            response = await _http.SendAsync(message, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                                   && !ct.IsCancellationRequested)
        {
            return CloudResult<TRes>.Fail(ErrorCodes.Network,
                Messages.Get(MessageKeys.ErrNetwork));
        }

        // yanıt, gövde okunduktan sonra dispose edilir
        using var _ = response;
        try
        {
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content
                    .ReadFromJsonAsync<TRes>(CanonicalJson.Options, ct)
                    .ConfigureAwait(false);
                // A 2xx response whose JSON is "null" counts as a server error, never as success.
                return body is null
                    ? CloudResult<TRes>.Fail(ErrorCodes.ServerError,
                        Messages.Get(MessageKeys.ErrServerResponseInvalid))
                    : CloudResult<TRes>.Ok(body);
            }

            // hata zarfı best-effort okunur; okunamazsa sessizce
            // HTTP durumuna göre genel hataya düşülür.
            ErrorResponse? error = null;
            try
            {
                error = await response.Content
                    .ReadFromJsonAsync<ErrorResponse>(CanonicalJson.Options, ct)
                    .ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException) { }
            catch (NotSupportedException) { }
            // A server code is passed through as-is along with its message and server time; an
            // empty or missing code falls back to the HTTP status.
            if (error?.Code is { Length: > 0 } c)
                return CloudResult<TRes>.Fail(c, error.Message, error.ServerTime);

            // 429 maps to the rate-limit code; every other non-success status becomes a server
            // error carrying the numeric status in its message.
            return response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                ? CloudResult<TRes>.Fail(ErrorCodes.RateLimited,
                    Messages.Get(MessageKeys.ErrRateLimited))
                : CloudResult<TRes>.Fail(ErrorCodes.ServerError,
                    Messages.Format(MessageKeys.ErrServerStatus, (int)response.StatusCode));
        }
        catch (System.Text.Json.JsonException)
        {
            // This catches malformed JSON in a success body; a malformed error body is already
            // absorbed above.
            return CloudResult<TRes>.Fail(ErrorCodes.ServerError,
                Messages.Get(MessageKeys.ErrServerResponseInvalid));
        }
    }
}
