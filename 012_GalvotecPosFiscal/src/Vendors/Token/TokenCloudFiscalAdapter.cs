/*
 * Connects the fiscal POS flow to a vendor cloud API over HTTP. It gets a bearer token, posts a
 * basket for the configured terminal, and then polls that basket until a sale result or a "not
 * found" answer appears. Every call goes through SendAsync, which checks the token, adds the
 * headers and retries once after an auth error. Beneath it, ExchangeAsync turns network drops,
 * rate limits and gateway errors into FiscalTransientException, flagging whether a non-idempotent
 * command may have reached the server. ProbeAsync reduces a basket to exists/sale/locked, and
 * submission, timeout recovery, reconciliation and queries all build on it; the cached token, its
 * expiry and the rate-limit flag are instance state shared by these calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Token;

/// <summary>
/// Token X Connect'in BULUT API'si üzerinden ÖKC entegrasyonu.
///
/// Bilinçli kararlar:
///  • Ödeme onayı push değil POLLING: sepet gönderilince GET /basket/{id} sorgulanır; sale null
///    değilse tamamlanmıştır.
///  • result.status tamsayısı (0=OK) sayı ya da metin olarak gelebilir; ikisi de kabul edilir.
///
/// Auth: /auth/token ile alınan belirteç varsayılan 15 dk geçerlidir ve süresi dolmadan 30 sn önce
/// yenilenir; 401'de bir kez zorla yenilenip istek tekrarlanır.
/// </summary>
public sealed class TokenCloudFiscalAdapter : TokenAdapterBase
{
    /// <summary>
    /// Keys read through Extra; the URL, terminal and credential values throw NotConfigured only
    /// when first used, not at construction.
    /// </summary>
    public const string AuthUrlKey = "Token.AuthUrl";
    public const string BasketUrlKey = "Token.BasketUrl";
    public const string TerminalIdKey = "Token.TerminalId";
    public const string ClientIdKey = "Token.ClientId";
    public const string ClientSecretKey = "Token.ClientSecret";
    /// <summary>Durum sorgu aralığı (ms). Varsayılan 1000.</summary>
    public const string PollIntervalKey = "Token.PollIntervalMs";
    /// <summary>Etkileşimli ödemede zaman aşımından sonra kilitli sepetin sonucunun bekleneceği ek süre (ms, varsayılan 60000; kart ödeme zaman aşımının yarısıyla sınırlı).</summary>
    public const string CardGraceKey = "Token.CardGraceMs";

    /// <summary>
    /// Used by every instance that is not handed its own client. The infinite timeout leaves each
    /// request bounded only by the cancellation token its caller passes, such as the command
    /// timeout or the grace window.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedHttp = new(() => new HttpClient
    {
        Timeout = Timeout.InfiniteTimeSpan
    });

    private readonly HttpClient _http;
    /// <summary>
    /// Set only by EnsureTokenAsync and cleared by CloseTransportAsync; a null value forces a fresh
    /// token on the next request.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _tokenExpiresAt;
    /// <summary>
    /// Set by ExchangeAsync when an unparseable 429 arrives and cleared before each poll request,
    /// so PollAsync can tell a rate-limit failure from a network failure.
    /// </summary>
    private bool _rateLimited;

    /// <summary>
    /// Used when the connection itself failed, so nothing reached the cloud.
    /// </summary>
    private const string NotReachedMessage = "Token bulutuna ulaşılamadı. İnternet bağlantısını kontrol edin.";
    /// <summary>
    /// Used when the link broke after connecting, so a command may have arrived.
    /// </summary>
    private const string LinkLostMessage = "Token bulutuyla bağlantı yanıt beklenirken koptu.";

    public TokenCloudFiscalAdapter(FiscalOptions options, FiscalJournal? journal = null,
        TimeProvider? time = null, HttpClient? http = null)
        : base(options, journal, time)
    {
        // An injected client is used as given, which lets a caller supply its own handler.
        _http = http ?? SharedHttp.Value;
    }

    public override string VendorName => "Token";
    public override string RequiredSdk => "Token X Connect bulut erişimi (client-id/secret ve test adresleri Token'dan)";

    private string AuthUrl => Extra(AuthUrlKey) ?? throw Missing(AuthUrlKey);
    private string BasketUrl => Extra(BasketUrlKey) ?? throw Missing(BasketUrlKey);
    private string TerminalId => Extra(TerminalIdKey) ?? throw Missing(TerminalIdKey);
    /// <summary>
    /// Configured grace, default 60000 ms, capped at half the card payment timeout. For example,
    /// CardPaymentTimeoutMs 90000 gives min(60000, 45000) = 45 s. A zero result skips the
    /// locked-basket wait in ResolveAfterTimeoutAsync.
    /// </summary>
    private TimeSpan Grace => TimeSpan.FromMilliseconds(Math.Min(ExtraInt(CardGraceKey) ?? 60_000, Options.Timeouts.CardPaymentTimeoutMs / 2));

    /// <summary>
    /// Also the value PollAsync returns to after any reply that does not come with a sale.
    /// </summary>
    private TimeSpan PollInterval => TimeSpan.FromMilliseconds(ExtraInt(PollIntervalKey) ?? 1000);

    protected override async Task OpenTransportAsync(CancellationToken ct)
    {
        MarkFiscalInfoStale();
        // Forced, so each open fetches a new token even if a cached one is still valid.
        await EnsureTokenAsync(force: true, ct).ConfigureAwait(false);
    }

    protected override Task CloseTransportAsync(CancellationToken ct)
    {
        // Clearing the token makes the next SendAsync fetch a new one.
        _accessToken = null;
        return Task.CompletedTask;
    }

    protected override async Task PairAsync(CancellationToken ct)
    {
        // Only the "result" element is returned by SendAsync; a null deserialization is reported
        // as DeviceError.
        var json = await SendAsync(HttpMethod.Get, "/v1/fiscal-parameters", body: null, terminalHeader: true, ct).ConfigureAwait(false);
        var response = JsonSerializer.Deserialize<TokenFiscalInfo>(json, TokenBasketMapper.Json)
                       ?? throw new FiscalException(FiscalErrorCode.DeviceError, "Token mali parametre yanıtı boş.");
        ApplyFiscalInfo(response);
    }

    protected override async Task OpenGmpSessionAsync(CancellationToken ct)
    {
        // Cihaz kipi 1 (sepet ödemesini hemen al) dışındaysa sepet cihaza düşmez.
        // Kip okunamıyorsa engellenmez.
        var mode = await GetTerminalModeAsync(ct).ConfigureAwait(false);
        // Only a readable mode other than 1 blocks the session; a null mode lets it continue.
        if (mode is not null && mode != 1)
            throw new FiscalException(FiscalErrorCode.InvalidState,
                "Token ÖKC 'Birden fazla sepeti listele' modunda. Kasada ödeme için cihazdaki TokenX Connect (Kablosuz) uygulamasında 'Sepet ödemesini hemen al' moduna geçin [Token SSS].");
    }

    protected override Task CloseGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;

    protected override async Task<FiscalStatus> QueryStatusAsync(CancellationToken ct)
    {
        // Works as a reachability check: errors from SendAsync propagate, the mode value is
        // ignored, and any answer reports Connected.
        await GetTerminalModeAsync(ct).ConfigureAwait(false);

        return new FiscalStatus
        {
            ConnectionState = FiscalConnectionState.Connected,
            Timestamp = Now,
            CashierLoggedIn = true,
        };
    }

    /// <summary>
    /// Sepet gönderilir, sonuç sorgulanarak (polling) beklenir.
    /// </summary>
    protected override async Task<TokenSaleResult> SubmitBasketAsync(TokenBasket basket, CancellationToken ct)
    {
        // Serialized once, so every retry posts the identical body with the same basket id, which
        // is what makes the 1007 and 1100 answers below meaningful.
        var body = JsonSerializer.Serialize(basket, TokenBasketMapper.Json);
        // At least one attempt, even when MaxAttempts is zero or negative.
        var attempts = Math.Max(1, Options.Retry.MaxAttempts);
        // Accumulates across attempts: once any failed attempt may have delivered the basket, a
        // later duplicate or busy answer is treated as possibly our own basket.
        var mayHaveArrived = false;
        // The loop leaves by break after a successful post, or by a return or throw from one of
        // the handlers.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await SendAsync(HttpMethod.Post, "/v1/instant-basket", body, terminalHeader: true, ct).ConfigureAwait(false);
                break;
            }
            // Aynı basket-id ile 1007: önceki denemenin sepeti ulaşmış olabilir (yalnız taşıma
            // hatasından sonra) ya da sepet başka bir girişime aittir.
            catch (TokenApiException e) when (e.Status == 1007)
            {
                // If an earlier attempt may have delivered the basket, the duplicate id is ours
                // and is polled. Otherwise ExistingBasketAsync decides, treating an absent basket
                // as an id owned by someone else.
                return mayHaveArrived
                    ? await PollAsync(basket.BasketId, ct).ConfigureAwait(false)
                    : await ExistingBasketAsync(basket.BasketId, takenIfMissing: true, ct).ConfigureAwait(false);
            }
            // 1100: cihazda bekleyen başka sepet var. Önceki gönderim belirsizse bekleyen sepet
            // bizimki olabilir — o sepetin sonucu uzlaştırılır.
            catch (TokenApiException e) when (e.Status == 1100 && (mayHaveArrived || WasSentUncertain(basket.BasketId)))
            {
                // takenIfMissing is false here, so if our basket is absent the terminal is busy
                // with another one.
                return await ExistingBasketAsync(basket.BasketId, takenIfMissing: false, ct).ConfigureAwait(false);
            }
            catch (TokenApiException e) when (e.Status == 1100)
            {
                // Without an uncertain earlier send, the waiting basket cannot be ours.
                throw new FiscalException(FiscalErrorCode.DeviceBusy,
                    BusyTerminal().Message, e);
            }
            catch (FiscalTransientException e) when (attempt < attempts)
            {
                // Example: attempt 1 drops after connecting (delivered), attempt 2 cannot connect
                // (not delivered); the flag stays true, so a final failure is reported as
                // uncertain rather than "not taken".
                mayHaveArrived |= e.CommandDelivered;
                // Waits on the injected time provider and stays cancellable.
                await Task.Delay(TimeSpan.FromMilliseconds(Options.Retry.DelayMs), Time, ct).ConfigureAwait(false);
            }
            catch (FiscalTransientException e)
            {
                // Koparken komut gitmiş olabilir — ödeme alınmadı DENİLEMEZ.
                throw mayHaveArrived || e.CommandDelivered
                    ? Uncertain(basket.BasketId, "Token bulutuyla bağlantı sepet gönderilirken koptu.")
                    : new FiscalException(FiscalErrorCode.ConnectionLost,
                        "Token bulutuna ulaşılamadı; sepet gönderilmedi, ödeme alınmadı. İnternet bağlantısını kontrol edip yeniden deneyin.", e);
            }
        }
        // No deadline of its own: polling ends only on a result or when ct is cancelled.
        return await PollAsync(basket.BasketId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loops until TryGetSaleAsync yields a sale, including the synthetic Status -1 result for a
    /// missing basket, so a deleted basket also ends the poll. Transient errors and non-auth API
    /// errors keep it polling. Auth errors that remain after SendAsync's single refresh, and all
    /// other exceptions, propagate.
    /// </summary>
    private async Task<TokenSaleResult> PollAsync(string basketId, CancellationToken ct)
    {
        // 429'da sorgu aralığı katlanarak uzatılır (en fazla 8 sn); 401'de yenileme zaten SendAsync içinde.
        var delay = PollInterval;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Reset before each request so the flag reflects only this iteration.
            _rateLimited = false;
            try
            {
                var sale = await TryGetSaleAsync(basketId, ct).ConfigureAwait(false);
                if (sale != null) return sale;
                // A normal answer without a sale drops any backoff back to the base interval.
                delay = PollInterval;
            }
            catch (FiscalTransientException)
            {
                // Only rate-limit transients lengthen the wait; network drops retry at the current
                // delay.
                if (_rateLimited) delay = Backoff(delay);
            }
            catch (TokenApiException e) when (!TokenBasketMapper.IsAuthError(e.Status))
            {
                // A 429 whose body parsed arrives as an API error with status 429, from either the
                // body's status field or the HTTP code.
                if (e.Status == (int)HttpStatusCode.TooManyRequests) delay = Backoff(delay);
            }

            await Task.Delay(delay, Time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Doubles the delay, clamped to 500–8000 ms. Example: 1000 → 2000 → 4000 → 8000 → 8000; a 200
    /// ms base jumps straight to 500.
    /// </summary>
    private static TimeSpan Backoff(TimeSpan delay) =>
        TimeSpan.FromMilliseconds(Math.Min(8000, Math.Max(500, delay.TotalMilliseconds * 2)));

    /// <summary>
    /// Komutun cevabı alınamadı: sepet sorgulanır. Sonuç varsa döner, sepet yoksa null.
    /// Etkileşimli ödemede kilitli sepet ek süre boyunca beklenir; sonuç gelmezse sepet silinip
    /// yeniden sorgulanır.
    /// </summary>
    protected override async Task<TokenSaleResult> ResolveAfterTimeoutAsync(TokenBasket basket, bool interactive)
    {
        // Returns a sale if one exists and null when the basket cannot be found or the outcome
        // stays unknown. It throws only after the basket has been deleted and confirmed gone.
        var id = basket.BasketId;
        try
        {
            // The first probe gets one command-timeout window; the delete and recheck get a fresh
            // one below.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(Options.Timeouts.CommandTimeoutMs)))
            {
                var probe = await ProbeAsync(id, cts.Token).ConfigureAwait(false);
                if (probe.Sale != null) return probe.Sale;
                if (!probe.Exists) return null;
                // Waits only for an interactive payment whose basket the terminal reports as
                // locked, meaning a customer is likely mid-payment.
                if (interactive && probe.Locked && Grace > TimeSpan.Zero)
                {
                    using var grace = new CancellationTokenSource(Grace);
                    try
                    {
                        // This poll is bounded only by the grace token, not the outer window. Its
                        // expiry is swallowed so control moves on to deletion, while other
                        // failures reach the outer catch and return null.
                        return await PollAsync(id, grace.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (grace.IsCancellationRequested)
                    {
                        // Pencere sonucu vermedi — geri çekilir.
                    }
                }
            }

            using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(Options.Timeouts.CommandTimeoutMs)))
            {
                try
                {
                    // Sent without the terminal header. A rejected delete is not final, because
                    // the probe after it decides the outcome.
                    await SendAsync(HttpMethod.Delete, "/v1/basket/" + Uri.EscapeDataString(id), null, false, cts.Token).ConfigureAwait(false);
                }
                catch (TokenApiException)
                {
                    // Silme reddedildi: sonuç aşağıdaki sorguyla belirlenir.
                }

                // The sale can appear here if the terminal finished while the delete was in
                // flight.
                var after = await ProbeAsync(id, cts.Token).ConfigureAwait(false);
                if (after.Sale != null) return after.Sale;    // Komut yoldayken gerçekleşmiş
                if (after.Exists) return null;                 // Hâlâ asılı: sonuç belirsiz
            }
        }
        catch (Exception e) when (e is FiscalTransientException or TokenApiException or OperationCanceledException)
        {
            // Any transport, API or timeout failure leaves the payment state unknown, so null
            // tells the caller the outcome is uncertain.
            return null;
        }

        // Sepet geri çekildi: ödeme alınmadı.
        MarkBasketWithdrawn();
        // Whole seconds for the message; for example, 120000 ms gives 120.
        var ms = interactive ? Options.Timeouts.CardPaymentTimeoutMs / 1000 : Options.Timeouts.CommandTimeoutMs / 1000;
        throw new FiscalException(interactive ? FiscalErrorCode.Timeout : FiscalErrorCode.DeviceError,
            interactive
                ? $"Müşteri {ms} sn içinde ödemeyi tamamlamadı; sepet Token cihazından geri çekildi, ödeme alınmadı. Ödemeyi yeniden alın."
                : "Token ÖKC sepeti zamanında işlemedi; sepet geri çekildi, fiş kesilmedi. Yeniden deneyin.");
    }

    /// <summary>
    /// Cihazda bekleyen başka sepet var (Token API 1100).
    /// </summary>
    private static FiscalException BusyTerminal() => new(FiscalErrorCode.DeviceBusy,
        "Token cihazında bekleyen başka bir sepet var (Token API 1100). Cihazdaki işlemin bitmesini bekleyin ya da cihazdan iptal edin.");

    /// <summary>
    /// Reconciles a basket id the cloud says is already in use. An absent basket means the id
    /// belongs elsewhere (takenIfMissing) or another basket occupies the terminal.
    /// </summary>
    private async Task<TokenSaleResult> ExistingBasketAsync(string basketId, bool takenIfMissing, CancellationToken ct)
    {
        var probe = await ProbeAsync(basketId, ct).ConfigureAwait(false);
        if (!probe.Exists)
        {
            if (takenIfMissing) throw new BasketIdTakenException();
            throw BusyTerminal();
        }
        var sale = probe.Sale;
        // Status 0 is treated as our own successful sale.
        if (sale is { Status: 0 }) return sale;
        // Başarısız sonuçlanmış sepet başka bir girişime aittir; sonuçlanmamışsa sonucu beklenir.
        if (sale != null) throw new BasketIdTakenException();
        return await PollAsync(basketId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Exists false means 404/1006; Sale is present only once the basket has a result; Locked
    /// reflects an isLocked true flag.
    /// </summary>
    private sealed record BasketProbe(bool Exists, TokenSaleResult? Sale, bool Locked);

    /// <summary>
    /// An absent basket becomes a synthetic Status -1 "BASKET_NOT_FOUND" result, while an existing
    /// basket without a sale gives null (still pending).
    /// </summary>
    protected override async Task<TokenSaleResult?> QuerySaleAsync(string basketId, CancellationToken ct)
    {
        try
        {
            var probe = await ProbeAsync(basketId, ct).ConfigureAwait(false);
            if (probe.Sale != null) return probe.Sale;
            return probe.Exists ? null : new TokenSaleResult
            {
                BasketId = basketId, Status = -1, Message = "BASKET_NOT_FOUND",
            };
        }
        catch (FiscalTransientException e)
        {
            // Bağlantı kopukluğu ÖKC hatasından ayrı olarak ConnectionLost ile bildirilir.
            throw new FiscalException(FiscalErrorCode.ConnectionLost, e.Message, e);
        }
    }

    /// <summary>
    /// Gönderilmiş sepet silinir; ulaşılamazsa yok sayılır.
    /// </summary>
    protected override async Task CancelSubmittedBasketAsync(string basketId, CancellationToken ct)
    {
        // Bounded by the command timeout regardless of how long ct allows.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(Options.Timeouts.CommandTimeoutMs));
        try
        {
            await SendAsync(HttpMethod.Delete, "/v1/basket/" + Uri.EscapeDataString(basketId), null, false, cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is FiscalException or OperationCanceledException)
        {
            // Ulaşılamadı: yok sayılır.
        }
    }

    /// <summary>
    /// Returns null only for an existing basket without a sale, which is what keeps PollAsync
    /// looping.
    /// </summary>
    private async Task<TokenSaleResult?> TryGetSaleAsync(string basketId, CancellationToken ct)
    {
        var probe = await ProbeAsync(basketId, ct).ConfigureAwait(false);
        return probe.Exists ? probe.Sale : new TokenSaleResult
        {
            BasketId = basketId, Status = -1, Message = "BASKET_NOT_FOUND",
        };
    }

    /// <summary>
    /// Sepet sorgusu (GET /basket): 404/1006 sepet yok; "sale" nesnesi varsa sonuçlanmıştır;
    /// "isLocked" true ise sepet cihazda işlenmektedir.
    /// </summary>
    private async Task<BasketProbe> ProbeAsync(string basketId, CancellationToken ct)
    {
        // A 404 or API code 1006 means absent. A non-object result counts as existing with no
        // details.
        JsonElement root;
        try
        {
            root = await SendAsync(HttpMethod.Get, "/v1/basket/" + Uri.EscapeDataString(basketId),
                null, terminalHeader: true, ct)
                .ConfigureAwait(false);
        }
        catch (TokenApiException e) when (e.Status is (int)HttpStatusCode.NotFound or 1006)
        {
            // Sepet yok (ödeme alınmamış).
            return new BasketProbe(false, null, false);
        }
        if (root.ValueKind != JsonValueKind.Object) return new BasketProbe(true, null, false);
        var sale = root.TryGetProperty("sale", out var sp) && sp.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<TokenSaleResult>(sp, TokenBasketMapper.Json)
            : null;
        // Matches the property name case-insensitively and counts only a literal JSON true as
        // locked.
        var locked = root.EnumerateObject().Any(p =>
            string.Equals(p.Name, "isLocked", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.True);
        return new BasketProbe(true, sale, locked);
    }

    /// <summary>
    /// Cihazın anlık çalışma kipi: /v1/terminal listesinde bu terminalin "mode" değeri; okunamazsa null.
    /// </summary>
    private async Task<int?> GetTerminalModeAsync(CancellationToken ct)
    {
        // The first entry whose id string equals the configured terminal and whose mode is an int
        // wins; a non-array result or no match gives null.
        var list = await SendAsync(HttpMethod.Get, "/v1/terminal", null, terminalHeader: true, ct).ConfigureAwait(false);
        if (list.ValueKind != JsonValueKind.Array) return null;
        foreach (var t in list.EnumerateArray())
        {
            if (t.TryGetProperty("id", out var idE) && idE.GetString() == TerminalId
                && t.TryGetProperty("mode", out var modeE) && modeE.TryGetInt32(out var mode))
                return mode;
        }
        return null;
    }

    private async Task EnsureTokenAsync(bool force, CancellationToken ct)
    {
        // A cached token is reused until _tokenExpiresAt unless the caller forces a refresh.
        if (!force && _accessToken != null && Now < _tokenExpiresAt) return;

        var clientId = Extra(ClientIdKey) ?? throw Missing(ClientIdKey);
        var secret = Extra(ClientSecretKey) ?? throw Missing(ClientSecretKey);

        // Basic credentials are the UTF-8 "clientId:secret" pair in Base64, sent to the auth URL
        // rather than the basket URL.
        using var req = new HttpRequestMessage(HttpMethod.Post, Combine(AuthUrl, "/v1/auth/token"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{secret}")));

        // Marked idempotent, so a token request lost mid-flight never counts as a delivered
        // command.
        var (status, json) = await ExchangeAsync(req, ct, idempotent: true).ConfigureAwait(false);
        // Accepts status 0, which ReadStatus gives for a 2xx response without a status field, or a
        // body status of 201; the "result" object must be present.
        if ((status != 0 && status != 201) || json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("result", out var result))
            throw new FiscalException(FiscalErrorCode.NotConfigured,
                $"Token kimlik doğrulaması başarısız (status {status}). client-id/secret'i kontrol edin.");

        _accessToken = result.GetProperty("accessToken").GetString();
        // Defaults to 900 seconds when expiresIn is absent or not an int.
        var expiresIn = result.TryGetProperty("expiresIn", out var ex) && ex.TryGetInt32(out var ei) ? ei : 900;
        // Renews 30 s early but never sooner than 30 s from now. Example: 900 gives 870 s; 20
        // gives max(30, -10) = 30 s.
        _tokenExpiresAt = Now.AddSeconds(Math.Max(30, expiresIn - 30));
    }

    /// <summary>Bulut isteği: başarıda "result" döner; 401'de belirteç bir kez yenilenip istek
    /// tekrarlanır, diğer hatalar TokenApiException olarak fırlatılır.</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, string? body, bool terminalHeader, CancellationToken ct)
    {
        // Refreshes only when the cached token is missing or expired.
        await EnsureTokenAsync(force: false, ct).ConfigureAwait(false);

        for (var attempt = 0; ; attempt++)
        {
            // The request is rebuilt on each pass because an HttpRequestMessage cannot be sent
            // twice.
            using var req = new HttpRequestMessage(method, Combine(BasketUrl, path));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            if (terminalHeader) req.Headers.TryAddWithoutValidation("terminal-id", TerminalId);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var (status, json) = await ExchangeAsync(req, ct).ConfigureAwait(false);
            // The result is cloned so it stays valid on its own. A missing result gives a default
            // element, which callers test through ValueKind.
            if (status == 0)
                return json.ValueKind == JsonValueKind.Object && json.TryGetProperty("result", out var result) ? result.Clone() : default;

            // Yalnız ilk denemede yenilenip bir kez daha denenir.
            if (TokenBasketMapper.IsAuthError(status) && attempt == 0)
            {
                // The second pass uses the new token; a second auth error falls through and
                // throws.
                await EnsureTokenAsync(force: true, ct).ConfigureAwait(false);
                continue;
            }

            // The body's description becomes the exception message when present.
            var msg = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("description", out var d) ? d.GetString() : null;
            throw new TokenApiException(status, msg);
        }
    }

    private async Task<(int Status, JsonElement Json)> ExchangeAsync(HttpRequestMessage req, CancellationToken ct, bool? idempotent = null)
    {
        // Çağıran belirtmediyse yalnız GET güvenli (tekrarlanabilir) sayılır.
        var safe = idempotent ?? req.Method == HttpMethod.Get;
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Bağlantı kurulduysa komut gönderilmiş olabilir; kurulamadıysa hiçbir komut ulaşmadı.
            var delivered = HttpDelivery.MaybeDelivered(ex);
            // Example: a POST that connected and then dropped gives LinkLost with commandDelivered
            // true; a GET in the same case gives false.
            throw new FiscalTransientException(delivered ? LinkLostMessage : NotReachedMessage,
                commandDelivered: !safe && delivered, ex);
        }
        using (resp)
        {
            string raw;
            try { raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // The server already answered, so a non-safe command is counted as delivered.
                throw new FiscalTransientException(LinkLostMessage, commandDelivered: !safe, ex);
            }

            // An empty body returns its HTTP status, with 204 mapped to 0 and a 404 passed on as
            // 404 for ProbeAsync. Empty 429 and 502–504 responses fall through, because parsing an
            // empty string throws JsonException and reaches the transient branch.
            if (string.IsNullOrWhiteSpace(raw)
                && resp.StatusCode is not (HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                return ((int)(resp.StatusCode == HttpStatusCode.NoContent ? 0 : resp.StatusCode), default);

            JsonElement root;
            try { root = JsonDocument.Parse(raw).RootElement.Clone(); }
            catch (JsonException)
            {
                // Ayrıştırılamayan cevap: 429 ve 502-504 geçici hata sayılır.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Read by PollAsync to decide on backoff.
                    _rateLimited = true;
                    throw new FiscalTransientException("Token bulutu çok sık sorgu nedeniyle isteği geçici olarak reddetti (HTTP 429).", commandDelivered: !safe);
                }
                if (resp.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
                    throw new FiscalTransientException($"Token bulutu geçici hata verdi (HTTP {(int)resp.StatusCode}).", commandDelivered: !safe);
                // Any other unreadable body is a device error, not transient, so retry loops that
                // catch only transients stop here.
                throw new FiscalException(FiscalErrorCode.DeviceError, $"Token yanıtı okunamadı (HTTP {(int)resp.StatusCode}).");
            }
            // The parsed root is returned with its status, even for non-2xx responses.
            return (ReadStatus(root, (int)resp.StatusCode), root);
        }
    }

    /// <summary>
    /// The body's status wins over the HTTP code, whether it is a number or numeric text. Examples:
    /// "status":"0" gives 0; HTTP 400 with status 1100 gives 1100; HTTP 500 without a status gives
    /// 500; any 2xx without a status gives 0.
    /// </summary>
    private static int ReadStatus(JsonElement root, int httpStatus)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("status", out var s))
        {
            if (s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var i)) return i;
            if (s.ValueKind == JsonValueKind.String && int.TryParse(s.GetString(), out var j)) return j;
        }

        return httpStatus is >= 200 and < 300 ? 0 : httpStatus;
    }

    /// <summary>
    /// A trailing slash on the base is trimmed, so joining it with a path that starts with "/"
    /// leaves a single slash.
    /// </summary>
    private static string Combine(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    /// <summary>Gerekli Token bulut ayarı eksik.</summary>
    private static FiscalException Missing(string key) =>
        new(FiscalErrorCode.NotConfigured,
            $"Token bulut ayarı eksik: Fiscal:Connection:Extra:{key}. Değerler Token entegratör sözleşmesiyle gelir (Deniz Hanım kaydı gerekli); sırlar ortam değişkeniyle verilir.");

    /// <summary>
    /// Carries the API or HTTP status that the catch filters above test; the fiscal error code is
    /// always DeviceError.
    /// </summary>
    private sealed class TokenApiException(int status, string? message) : FiscalException(FiscalErrorCode.DeviceError, message)
    {
        public int Status { get; } = status;
    }
}
