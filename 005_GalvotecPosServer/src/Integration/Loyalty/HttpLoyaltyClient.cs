/*
 * Wraps the loyalty cloud HTTP API in typed calls that each supply a request factory and a retry
 * flag to one shared send loop. SendAsync resolves the API key, creates a fresh named client per
 * attempt with a base address and clamped timeout from the current options, adds the key header,
 * and turns the response into a LoyaltyCallResult. Success bodies are deserialized with the shared
 * JSON options, and error bodies go to ReadErrorAsync for code, message and extra fields.
 * PingAsync skips this loop and calls the client directly, with no key and no retry.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Integration.Loyalty;

/// <summary>
/// Fala com a Cloud de fidelidade via API key. Todas as chamadas são best-effort:
/// transporte = <see cref="LoyaltyCallResult{T}.Network"/>, 5xx faz retry com backoff
/// exponencial (só nas chamadas com retry); timeout do <see cref="HttpClient"/> fica em <c>LoyaltyOptions.TimeoutSeconds</c>.
/// </summary>
public sealed class HttpLoyaltyClient : ILoyaltyClient
{
    public const string HttpClientName = "galvotec-loyalty";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left out
    /// of POST bodies, so optional fields such as authorizedBy are absent rather than null. Enums
    /// are read and written as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptionsMonitor<LoyaltyOptions> options;
    private readonly IntegrationSecrets secrets;
    private readonly ILogger<HttpLoyaltyClient> logger;
    /// <summary>
    /// SendAsync sets this whenever any response arrives, whatever its status. PingAsync sets it
    /// only on a success status.
    /// </summary>
    private DateTimeOffset? lastContactAt;

    public HttpLoyaltyClient(IHttpClientFactory factory, IOptionsMonitor<LoyaltyOptions> options,
        IntegrationSecrets secrets, ILogger<HttpLoyaltyClient> logger)
    {
        this.httpClientFactory = factory;
        this.options = options;
        this.secrets = secrets;
        this.logger = logger;
    }

    /// <summary>
    /// Read through the secrets store on every access, with the configured ApiKey passed along, so
    /// a changed option takes effect on the next call.
    /// </summary>
    private string ApiKey => this.secrets.Get(aua.ezu.nB(), this.options.CurrentValue.ApiKey);

    /// <summary>
    /// Both a non-blank base URL and a non-empty resolved key are required. Each read of this
    /// property queries the secrets store again.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(this.options.CurrentValue.CloudBaseUrl)
                                && !string.IsNullOrEmpty(ApiKey);

    public DateTimeOffset? LastContactAt => this.lastContactAt;

    /// <summary>
    /// Transport errors and timeouts give false. The caught TaskCanceledException includes
    /// cancellation by the caller, so a cancelled ping also returns false instead of throwing.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct)
    {
        try
        {
            using var http = CreateHttpClient();
            using var res = await http.GetAsync(aua.ezu.aTK(), ct);
            if (res.IsSuccessStatusCode) this.lastContactAt = DateTimeOffset.UtcNow;
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>
    /// Escaping keeps reserved characters in the token inside a single path segment.
    /// </summary>
    public Task<LoyaltyCallResult<CloudMember>> GetMemberAsync(string qrToken, CancellationToken ct)
        => SendAsync<CloudMember>(() => new(HttpMethod.Get, aua.ezu.aTf() + Uri.EscapeDataString(qrToken)), retry: false, ct);

    /// <summary>
    /// Every retry reuses the same idempotency key, sent both as externalChargeId in the body and
    /// as the header that CreatePost adds.
    /// </summary>
    public Task<LoyaltyCallResult<CloudChargeResult>> ChargeAsync(string qrToken, decimal amount,
        string receiptNo, string idempotencyKey, CancellationToken ct)
        => SendAsync<CloudChargeResult>(() => CreatePost(aua.ezu.aTG(),
            new { qrToken, amount, receiptNo, externalChargeId = idempotencyKey }, idempotencyKey), retry: true, ct);

    public Task<LoyaltyCallResult<CloudChargeResult>> EarnAsync(string qrToken, decimal amount,
        string receiptNo, string idempotencyKey, CancellationToken ct)
        => SendAsync<CloudChargeResult>(() => CreatePost(aua.ezu.aTg(),
            new { qrToken, amount, receiptNo, externalChargeId = idempotencyKey }, idempotencyKey), retry: true, ct);

    public Task<LoyaltyCallResult<CloudChargeResult>> GetChargeAsync(Guid id, CancellationToken ct)
        => SendAsync<CloudChargeResult>(() => new(HttpMethod.Get, $"{aua.ezu.aTH()}{id}"), retry: false, ct);

    /// <summary>
    /// Voids are sent once, with no idempotency header.
    /// </summary>
    public Task<LoyaltyCallResult<CloudChargeResult>> VoidAsync(Guid id, string reason, string? authorizedBy,
        string? managerPin, CancellationToken ct)
        => SendAsync<CloudChargeResult>(() => CreatePost($"{aua.ezu.aTH()}{id}{aua.ezu.aTh()}",
            new { reason, authorizedBy, managerPin }, idempotencyKey: null), retry: false, ct);

    public Task<LoyaltyCallResult<CloudReward>> RedeemRewardAsync(string code, CancellationToken ct)
        => SendAsync<CloudReward>(() => CreatePost(aua.ezu.aTI(), new { code }, idempotencyKey: null), retry: false, ct);

    // ---- Top-Up-Counter (caixa) -----------------------------------------

    public Task<LoyaltyCallResult<CloudCounterTopUpSettings>> GetCounterTopUpSettingsAsync(CancellationToken ct)
        => SendAsync<CloudCounterTopUpSettings>(() => new(HttpMethod.Get, aua.ezu.aTF()), retry: false, ct);

    /// <summary>
    /// Retried like charges; here the key travels in the body as externalTopUpId and also as the
    /// header.
    /// </summary>
    public Task<LoyaltyCallResult<CloudCounterTopUp>> CounterTopUpAsync(string qrToken, decimal amount,
        string method, string receiptNo, string? cashierRef, string? cashierName, string? paymentRef,
        string? approvedBy, string? managerPin, string idempotencyKey, CancellationToken ct)
        => SendAsync<CloudCounterTopUp>(() => CreatePost(aua.ezu.aTi(),
            new { qrToken, amount, method, receiptNo, cashierRef, cashierName, paymentRef,
                approvedBy, managerPin, externalTopUpId = idempotencyKey }, idempotencyKey), retry: true, ct);

    public Task<LoyaltyCallResult<CloudCounterTopUp>> VoidCounterTopUpAsync(Guid id, string reason,
        string? cashierRef, string? cashierName, string? authorizedBy, string? managerPin,
        string idempotencyKey, CancellationToken ct)
        => SendAsync<CloudCounterTopUp>(() => CreatePost($"{aua.ezu.aTJ()}{id}{aua.ezu.aTh()}",
            new { reason, cashierRef, cashierName, authorizedBy, managerPin, externalVoidId = idempotencyKey }, idempotencyKey), retry: true, ct);

    public Task<LoyaltyCallResult<CloudCounterTopUpDaySummary>> GetCounterTopUpSummaryAsync(DateOnly date, CancellationToken ct)
        => SendAsync<CloudCounterTopUpDaySummary>(() => new(HttpMethod.Get, aua.ezu.aTj() + date.ToString(aua.ezu.adr())), retry: false, ct);

    /// <summary>
    /// The header is added only for a non-null key. TryAddWithoutValidation stores the value
    /// without header format checks.
    /// </summary>
    private static HttpRequestMessage CreatePost(string path, object body, string? idempotencyKey)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        };
        if (idempotencyKey is not null)
            req.Headers.TryAddWithoutValidation(aua.ezu.acQ(), idempotencyKey);
        return req;
    }

    private HttpClient CreateHttpClient()
    {
        var o = this.options.CurrentValue;
        var http = this.httpClientFactory.CreateClient(aua.ezu.nf());
        // Trimming trailing slashes first means a base URL ending in '/' does not produce a
        // doubled slash before the appended suffix.
        http.BaseAddress = new Uri(o.CloudBaseUrl.TrimEnd('/') + aua.ezu.du());
        // The timeout is clamped to 2–120 s: a TimeoutSeconds of 0 becomes 2 s, and 300 becomes
        // 120 s.
        http.Timeout = TimeSpan.FromSeconds(Math.Clamp(o.TimeoutSeconds, 2, 120));
        return http;
    }

    /// <summary>
    /// Takes a factory rather than a request because an HttpRequestMessage cannot be sent twice, so
    /// each attempt builds a new one.
    /// </summary>
    private async Task<LoyaltyCallResult<T>> SendAsync<T>(Func<HttpRequestMessage> build, bool retry, CancellationToken ct)
    {
        var apiKey = this.ApiKey;
        // A missing key returns status 0 before any network use, and the loop never starts.
        if (string.IsNullOrEmpty(apiKey))
            return new(false, default, 0, aua.ezu.pl(), aua.ezu.aTm(), null, false);

        var o = this.options.CurrentValue;
        // With retry, MaxRetries 2 gives 3 attempts, and a negative value still gives 1. Without
        // retry there is always exactly one attempt.
        var attempts = retry ? Math.Max(1, o.MaxRetries + 1) : 1;
        var lastError = aua.ezu.Ez();
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                using var http = this.CreateHttpClient();
                using var request = build();
                request.Headers.TryAddWithoutValidation(aua.ezu.aTN(), apiKey);
                using var res = await http.SendAsync(request, ct);
                // Any HTTP response counts as contact, including 4xx and 5xx.
                this.lastContactAt = DateTimeOffset.UtcNow;
                if (res.IsSuccessStatusCode)
                    return LoyaltyCallResult<T>.Ok(await res.Content.ReadFromJsonAsync<T>(JsonOptions, ct));

                // Only 5xx with attempts left is retried. A 4xx, or a 5xx on the last attempt, is
                // parsed by ReadErrorAsync and returned.
                if ((int)res.StatusCode >= 500 && attempt < attempts)
                    lastError = $"{aua.ezu.aBH()}{(int)res.StatusCode}";
                else
                    return await ReadErrorAsync<T>(res, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Reached for transport failures and for HttpClient timeouts, which surface as
                // TaskCanceledException while ct is not cancelled. Cancellation by the caller is
                // not caught and propagates.
                lastError = ex.GetType().Name;
                this.logger.LogWarning(aua.ezu.aTn(), attempt, attempts, ex.GetType().Name);
            }

            // Exponential backoff: with RetryBaseDelayMs 500, the waits are 500 ms after attempt 1
            // and 1000 ms after attempt 2. The delay observes ct, so cancelling during the wait
            // throws.
            if (attempt < attempts)
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, o.RetryBaseDelayMs) * Math.Pow(2, attempt - 1)), ct);
        }
        // Reached only when the final attempt ended in a caught exception. lastError then holds
        // that exception's type name.
        return LoyaltyCallResult<T>.Network(lastError);
    }

    private static async Task<LoyaltyCallResult<T>> ReadErrorAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        string? codigo = null, mensagem = null, outros = null;
        decimal? custoSms = null;
        try
        {
            // An empty or non-JSON body throws JsonException, which is swallowed. The status-based
            // fallback below then supplies the code.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (root.TryGetProperty(aua.ezu.Ti(), out var c) && c.ValueKind == JsonValueKind.String) codigo = c.GetString();
            if (root.TryGetProperty(aua.ezu.aTk(), out var m) && m.ValueKind == JsonValueKind.String) mensagem = m.GetString();
            if (root.TryGetProperty(aua.ezu.aTL(), out var cs) && cs.ValueKind == JsonValueKind.Number) custoSms = cs.GetDecimal();
            // Keeps up to five non-blank strings from the array, joined. The single-string
            // fallback is used only when that array is absent and the code matches aua.ezu.pH().
            if (root.TryGetProperty(aua.ezu.aTl(), out var o) && o.ValueKind == JsonValueKind.Array)
                outros = string.Join(aua.ezu.fP(), o.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Take(5));
            else if (codigo == aua.ezu.pH() && root.TryGetProperty(aua.ezu.aTM(), out var sugeridos)
                     && sugeridos.ValueKind == JsonValueKind.String)
                outros = sugeridos.GetString();
        }
        catch (JsonException) { /* corpo não é JSON */ }

        // A code from the body wins. Otherwise 401 and 429 get fixed codes, and any other status
        // becomes a prefix plus its number, so 404 gives the prefix followed by 404.
        codigo ??= res.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => aua.ezu.pk(),
            System.Net.HttpStatusCode.TooManyRequests => aua.ezu.IC(),
            _ => aua.ezu.aBg() + (int)res.StatusCode,
        };
        // A blank joined list becomes null rather than an empty string.
        return new(false, default, (int)res.StatusCode, codigo, mensagem, custoSms, false)
        {
            OtherLocations = string.IsNullOrWhiteSpace(outros) ? null : outros,
        };
    }
}
