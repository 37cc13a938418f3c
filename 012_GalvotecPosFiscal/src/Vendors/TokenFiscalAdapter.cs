/*
 * Connects the fiscal adapter base to a hub object made by an injected factory and runs basket
 * sales through it. OpenTransportAsync creates the hub once and registers two callbacks.
 * OnDeviceState completes the `_connected` signal that the connection waits observe. OnSerialIn
 * queues each (type, value) message into `_inbox`, which SubmitBasketAsync and ExpectStatusAsync
 * read in order. Basket results that belong to another basket, or that arrive while nothing is
 * waiting, are parked in `_late` by basket id. SubmitBasketAsync, ResolveAfterTimeoutAsync and
 * QuerySaleAsync later take them from there. RequireHub makes every hub call depend on
 * OpenTransportAsync having run first.
 */
using System.Text.Json;
using System.Threading.Channels;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Token;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Token Integration Hub köprüsü üzerinden ÖKC. Köprü (<c>ITokenIntegrationHub</c>) fabrika ile verilir; eksikse
/// [SdkRequired]. Akış: <c>getFiscalInfo</c> → aktif cihaz indeksi → <c>sendBasket</c> (300TR'de çoklu ödeme
/// ayrı <c>sendPayment</c> adımlarıyla) → sepet sonucu. Timeout/uncertain sonrası geç gelen sonuçlar
/// yakalanmış sonuçlardan çözülür.
/// </summary>
public sealed class TokenFiscalAdapter : TokenAdapterBase
{
    /// <summary>
    /// These are message type codes, matched against the type half of each inbox item. Type 9 ends
    /// any wait with NotOnSaleScreen, type 3 carries a basket result, and types 1 and 10 are step
    /// acknowledgements awaited only when payments are split.
    /// </summary>
    private const int SepetiEkranaKoy = 1;
    private const int SepetSonucuAl = 3;
    private const int EkranaGecilmedi = 9;
    private const int OdemeyiGonder = 10;

    private readonly Func<ITokenIntegrationHub>? _hubFactory;
    private ITokenIntegrationHub? _hub;
    private volatile bool _isConnected;
    /// <summary>
    /// The channel is unbounded, so TryWrite in OnSerialIn always succeeds on the callback thread.
    /// Items stay queued until a reader or Collect takes them.
    /// </summary>
    private readonly Channel<(int Type, string Value)> _inbox = Channel.CreateUnbounded<(int, string)>();
    // Geç gelen satış sonuçları: timeout/uncertain sonrası burada aranır.
    private readonly Dictionary<string, TokenSaleResult> _late = new(StringComparer.Ordinal);
    /// <summary>
    /// This is replaced on disconnect and on close, so later waits need a fresh connection signal
    /// and cannot return on an old completed one.
    /// </summary>
    private TaskCompletionSource<string?> _connected = NewTcs();

    public TokenFiscalAdapter(
        FiscalOptions options,
        FiscalJournal? journal = null,
        TimeProvider? time = null,
        Func<ITokenIntegrationHub>? hubFactory = null)
        : base(options, journal, time)
    {
        _hubFactory = hubFactory;
    }

    public override string VendorName => "Token";
    public override string RequiredSdk => "Token Integration Hub (IntegrationHub.dll) köprüsü + Token test cihazı";

    /// <summary>Son eşleştirmede Token'ın bildirdiği aktif cihaz indeksi (1 = 300TR).</summary>
    public int? ActiveDeviceIndex { get; private set; }

    /// <summary>Token'ın bağlantıda bildirdiği cihaz kimliği.</summary>
    public string? FiscalId { get; private set; }

    protected override async Task OpenTransportAsync(CancellationToken ct)
    {
        if (_hubFactory is null)
        {
            throw SdkRequired("taşıma bağlantısı");
        }
        // The fiscal info is marked stale before any connection attempt, so it is read again for
        // every opened transport.
        MarkFiscalInfoStale();
        if (_hub is null)
        {
            // The callbacks are registered only when the hub is created. Reopening after
            // CloseTransportAsync reuses the same hub and its callbacks.
            _hub = _hubFactory();
            _hub.SetDeviceStateCallback(OnDeviceState);
            _hub.SetSerialInCallback(OnSerialIn);
        }
        if (_isConnected)
        {
            return;
        }
        if (await WaitConnectedAsync(ct).ConfigureAwait(false))
        {
            return;
        }
        // After one wait window without a connection, one reconnect is tried with a second window.
        // The whole open can therefore take up to two windows before NotConnected is thrown.
        _hub.ReConnect();
        if (!await WaitConnectedAsync(ct).ConfigureAwait(false))
        {
            throw new FiscalException(FiscalErrorCode.NotConnected,
                "Token ÖKC bağlanmadı. Kabloyu, sürücüyü, cihazda TokenX Connect (Kablolu) ekranını ve " +
                "X30TR'de ADB'nin kapalı olduğunu kontrol edin.");
        }
    }

    protected override Task CloseTransportAsync(CancellationToken ct)
    {
        // The hub reference is kept, so the next open calls ReConnect on it instead of creating a
        // new one.
        _hub?.DeleteCommunication();
        _isConnected = false;
        _connected = NewTcs();
        return Task.CompletedTask;
    }

    protected override async Task PairAsync(CancellationToken ct)
    {
        var hub = RequireHub();
        // The synchronous GetFiscalInfo call runs on the thread pool. The token only stops the
        // call if it has not started yet.
        var json = await Task.Run(hub.GetFiscalInfo, ct).ConfigureAwait(false);
        var info = JsonSerializer.Deserialize<TokenFiscalInfo>(json, TokenBasketMapper.Json)
                   ?? throw new FiscalException(FiscalErrorCode.DeviceError, "Token getFiscalInfo boş döndü.");
        ApplyFiscalInfo(info);
        // The index is read after ApplyFiscalInfo, and SubmitBasketAsync uses it to decide whether
        // to split payments.
        ActiveDeviceIndex = hub.GetActiveDeviceIndex();
    }

    protected override Task OpenGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;

    protected override Task CloseGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;

    protected override Task<FiscalStatus> QueryStatusAsync(CancellationToken ct)
    {
        if (_hubFactory is null)
        {
            throw SdkRequired("durum sorgusu");
        }
        // The status comes only from the last callback state, and the cashier is always reported
        // as logged in.
        return Task.FromResult(new FiscalStatus
        {
            ConnectionState = _isConnected ? FiscalConnectionState.Connected : FiscalConnectionState.Disconnected,
            LastError = _isConnected ? FiscalErrorCode.None : FiscalErrorCode.NotConnected,
            CashierLoggedIn = true,
            Timestamp = Now
        });
    }

    protected override async Task<TokenSaleResult?> SubmitBasketAsync(TokenBasket basket, CancellationToken ct)
    {
        var hub = RequireHub();
        // Önceki süreçte doğrulanmadan kesilen satış hâlâ ÖKC'de açık olabilir; yeni sepet sessizce
        // reddedilmesin, açık sepetin kendi sonucu çözülsün (sepet-yarış koruması).
        Collect();
        if (_late.Remove(basket.BasketId, out var previous))
        {
            return previous;
        }
        if (WasSentUncertain(basket.BasketId))
        {
            throw Uncertain(basket.BasketId,
                "Bu sepetin önceki gönderiminin sonucu Token ÖKC'den henüz gelmedi; sepet yeniden gönderilmedi.");
        }
        // 300TR'de birden fazla ödeme, sepetten ayrı adımlarla gönderilir.
        var payments = basket.PaymentItems ?? Array.Empty<TokenPaymentItem>();
        // With device index 1 and two payments, the basket is sent without PaymentItems and each
        // payment follows as its own step. With one payment, or with any other index, the payments
        // stay inside the basket.
        var split = ActiveDeviceIndex == 1 && payments.Count > 1;
        var embedded = split
            ? basket with { PaymentItems = null }
            : basket;
        var json = JsonSerializer.Serialize(embedded, TokenBasketMapper.Json);
        if (hub.SendBasket(json) != 1)
        {
            throw new FiscalException(FiscalErrorCode.ConnectionLost,
                "Token sepeti ÖKC'ye gönderilemedi (sendBasket = 0). Kabloyu ve cihaz ekranını kontrol edin.");
        }
        if (split)
        {
            // The basket acknowledgement must arrive before any payment is sent.
            await ExpectStatusAsync(SepetiEkranaKoy, basket.BasketId, ct).ConfigureAwait(false);
            var idx = 0;
            foreach (var payment in payments)
            {
                try
                {
                    if (hub.SendPayment(JsonSerializer.Serialize(payment, TokenBasketMapper.Json)) != 1)
                    {
                        throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                            "300TR ödeme gönderilemedi (sendPayment = 0). Fiş ÖKC'de açık olabilir; cihazdan " +
                            "tamamlayın ya da iptal edin.");
                    }
                    await ExpectStatusAsync(OdemeyiGonder, basket.BasketId, ct).ConfigureAwait(false);
                }
                catch (FiscalException ex) when (idx > 0 && ex.Code != FiscalErrorCode.RecoveryRequired)
                {
                    throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                        $"300TR'de {idx}. ödeme onaylandı, sonraki ödeme reddedildi ({ex.Message}). Fiş ÖKC'de açık: cihazdan kalan ödemeyi " +
                        "tamamlayın ya da onaylı ödemeyi iade edip iptal edin.", ex);
                }
                idx++;
            }
            // A successful result can arrive during the steps and is stored by ExpectStatusAsync;
            // here it ends the sale without another read.
            if (_late.Remove(basket.BasketId, out var earlyResult))
            {
                return earlyResult;
            }
        }
        while (true)
        {
            // Message types other than 9 and 3 are read and dropped while waiting for the result.
            var (type, raw) = await _inbox.Reader.ReadAsync(ct).ConfigureAwait(false);
            if (type == EkranaGecilmedi)
            {
                throw NotOnSaleScreen();
            }
            if (type != SepetSonucuAl)
            {
                continue;
            }
            var result = Parse(raw);
            // A result with a different id is parked. A parsed result with no id passes this check
            // and is treated as this basket's result.
            if (result is { BasketId: not null } && result.BasketId != basket.BasketId)
            {
                Remember(result); // açık eski sepetin geç gelen sonucu; kaybetme
                continue;
            }
            if (result is null)
            {
                continue;
            }
            // Status 0 is success, and any other status is reported as CardCancelled.
            if (result.Status == 0)
            {
                return result;
            }
            throw new FiscalException(FiscalErrorCode.CardCancelled,
                $"Token ÖKC satışı tamamlamadı ({result.Message}).");
        }
    }

    protected override Task<TokenSaleResult?> ResolveAfterTimeoutAsync(TokenBasket basket, bool interactive)
    {
        Collect();
        // This does not wait: it only sees messages that were already queued.
        return Task.FromResult(_late.Remove(basket.BasketId, out var sale) ? sale : null);
    }

    // Tahmine dayalı satış sorgusu yok; yalnız yakalanmış sepet sonucu.
    protected override Task<TokenSaleResult?> QuerySaleAsync(string basketId, CancellationToken ct)
    {
        Collect();
        return Task.FromResult(_late.Remove(basketId, out var sale) ? sale : null);
    }

    private async Task ExpectStatusAsync(int expectedType, string basketId, CancellationToken ct)
    {
        while (true)
        {
            // Messages of any other type are consumed and dropped, so they are not available to
            // later reads.
            var (type, raw) = await _inbox.Reader.ReadAsync(ct).ConfigureAwait(false);
            if (type == EkranaGecilmedi)
            {
                throw NotOnSaleScreen();
            }
            if (type == SepetSonucuAl)
            {
                var early = Parse(raw);
                // A basket result can arrive in the middle of the step sequence. A result for
                // another basket is kept. A failing result for this basket ends the sale early. A
                // successful one is kept under this basket's id and returned by SubmitBasketAsync
                // after the steps.
                if (early is { BasketId: not null } && early.BasketId != basketId)
                {
                    Remember(early);
                    continue;
                }
                if (early is not null && early.Status != 0)
                {
                    throw new FiscalException(FiscalErrorCode.CardCancelled,
                        $"Token ÖKC satışı tamamlamadı ({early.Message}).");
                }
                if (early is not null)
                {
                    _late[basketId] = early;
                }
                continue;
            }
            if (type != expectedType)
            {
                continue;
            }
            using var doc = JsonDocument.Parse(raw);
            // A missing or non-integer status becomes -1 and counts as a rejection.
            var status = doc.RootElement.TryGetProperty("status", out var st) && st.TryGetInt32(out var iv) ? iv : -1;
            if (status != 0)
            {
                throw new FiscalException(FiscalErrorCode.DeviceError,
                    $"300TR adım reddedildi (tip {type}, status {status}).");
            }
            return;
        }
    }

    private void OnDeviceState(bool isConnected, string id)
    {
        // This runs on the hub's callback thread. TrySetResult lets repeated connect events pass
        // without throwing.
        _isConnected = isConnected;
        if (isConnected)
        {
            FiscalId = id;
            _connected.TrySetResult(id);
        }
        else
        {
            _connected = NewTcs();
        }
    }

    private int OnSerialIn(int type, string value)
    {
        // callback'ten alıcı döngüyü bloklama — kuyruğa at
        _inbox.Writer.TryWrite((type, value));
        // The callback always returns 1, whether or not the message is later read.
        return 1;
    }

    private async Task<bool> WaitConnectedAsync(CancellationToken ct)
    {
        // The window is half the connect timeout, but never less than 1000 ms: 5000 gives 2500,
        // and 1200 gives 1000. Cancelling `ct` ends the delay, so the method returns false instead
        // of throwing.
        var delay = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1000, Options.Timeouts.ConnectTimeoutMs / 2)), Time, ct);
        return await Task.WhenAny(_connected.Task, delay).ConfigureAwait(false) == _connected.Task;
    }

    private void Collect()
    {
        // This drains the whole queue. Messages that are not results, and results that cannot be
        // parsed, are discarded.
        while (_inbox.Reader.TryRead(out var item))
        {
            if (item.Type != SepetSonucuAl)
            {
                continue;
            }
            if (Parse(item.Value) is { } result)
            {
                Remember(result);
            }
        }
    }

    private void Remember(TokenSaleResult sale)
    {
        if (sale.BasketId is null)
        {
            return;
        }
        _late[sale.BasketId] = sale;
        // The store holds at most 50 entries; the 51st insert removes the key that enumeration
        // returns first.
        if (_late.Count > 50)
        {
            _late.Remove(_late.Keys.First());
        }
    }

    private static TokenSaleResult? Parse(string value)
    {
        try
        {
            // Malformed JSON gives null, and every caller skips null results.
            return JsonSerializer.Deserialize<TokenSaleResult>(value, TokenBasketMapper.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The hub exists only after OpenTransportAsync has run.
    /// </summary>
    private ITokenIntegrationHub RequireHub() => _hub ?? throw SdkRequired("bağlantı");

    private static FiscalException NotOnSaleScreen() => new(FiscalErrorCode.InvalidState,
        "Token ÖKC sepeti işleyemedi (tip 9): 300TR satış ekranında değil ya da X30TR'de TokenX Connect " +
        "(Kablolu) uygulaması ekranda değil.");

    /// <summary>
    /// Continuations run asynchronously, so waiters do not resume inline inside TrySetResult on the
    /// hub's callback thread.
    /// </summary>
    private static TaskCompletionSource<string?> NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
