using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Fiscal.Models;

namespace Galvotec.Pos.Fiscal.Vendors.Token;

/// <summary>
/// Token ÖKC entegrasyon iskeleti: sepet modeli ve durum burada tutulur. Somut aktarıcı
/// transportu <see cref="SubmitBasketAsync"/> ile sağlar.
/// </summary>
public abstract class TokenAdapterBase : GmpVendorAdapterBase {
    protected TokenAdapterBase(FiscalOptions options, FiscalJournal journal, TimeProvider time)
        : base(FiscalVendor.Token, options, journal, time) {
    }
    // Açık sepet; ödeme toplamı karşılanınca ÖKC'ye gönderilir.
    private Basket? _basket;
    private FiscalResult? _completed;
    // Sepet gönderimi belirsiz kaldıysa Close sorgu-kurtarmayı bu kayıtla dener.
    private Pending? _lastUncertain;
    private bool _fiscalInfoStale;
    // Gönderim sırasında izlenir: kimlik tüketildiğinde sonraki deneme yeni kimlik alır.
    private string? _submitKey;
    private int _submitAttempt;

    /// <summary>Sepeti ÖKC'ye gönderir ve satış sonucunu döndürür (somut aktarıcı).</summary>
    protected abstract Task<TokenSaleResult> SubmitBasketAsync(TokenBasket basket, CancellationToken ct);

    // Satış anahtarı başına sonraki deneme numarası — kullanılmış sepet kimliği yeniden
    // gönderilmez; ÖKC aynı kimliği reddeder.
    private readonly Dictionary<string, int> _nextAttempt = new(StringComparer.Ordinal);
    private readonly HashSet<string> _uncertain = new(StringComparer.Ordinal);
    /// <summary>Aynı adisyon için denenecek sepet kimliği sayısının üst sınırı — aksi hâlde
    /// ÖKC'nin kimlik reddi sonsuz döngü olur.</summary>
    public const int MaxBasketAttempts = 10;
    /// <summary>ÖKC'den sorgulanan mali bilgi; bölüm eşlemesi buna göre doğrulanır.</summary>
    public TokenFiscalInfo? FiscalInfo { get; protected set; }
    /// <summary>Son gönderilen sepet — tanılama ve günlük için.</summary>
    public TokenBasket? LastSubmittedBasket { get; private set; }

    /// <summary>Gönderilmiş sepeti ÖKC'den geri çeker — iptalde, sepet gönderilmiş ve geri
    /// çekilmemişse çağrılır; varsayılan hiçbir şey yapmaz.</summary>
    protected virtual Task CancelSubmittedBasketAsync(string basketId, CancellationToken ct)
        => Task.CompletedTask;
    /// <summary>Belirsiz gönderim (zaman aşımı) sonrası ek kurtarma — sonuç bulunursa döner,
    /// null ise gönderim belirsiz sayılır. Varsayılan null.</summary>
    protected virtual Task<TokenSaleResult?> ResolveAfterTimeoutAsync(TokenBasket basket, bool interactive)
        => Task.FromResult<TokenSaleResult?>(null);

    /// <summary>Sepet kimliğiyle salt-okunur satış sonucu sorgusu; sonuç henüz yoksa null.
    /// Varsayılan null.</summary>
    protected virtual Task<TokenSaleResult?> QuerySaleAsync(string basketId, CancellationToken ct)
        => Task.FromResult<TokenSaleResult?>(null);

    // FooterHint/SaleKeyHint: BeginReceipt'te sepetin altlığı ve satış anahtarı buradan alınır.
    public override Task<FiscalResult> ProcessReceiptAsync(FiscalReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Hints are set before the base call so they flow through AsyncLocal into BeginReceipt
        // within the same async flow.
        FooterHint.Value = receipt.FooterLines;
        // İdempotans anahtarı: manuel retry'ın aynı fiş olduğu gerçeği ref adisyondan gelir.
        SaleKeyHint.Value = receipt.SaleKey ?? receipt.ReferenceId;
        return base.ProcessReceiptAsync(receipt, ct);
    }

    protected override Task<bool> HasPairingAsync(CancellationToken ct)
        => Task.FromResult(FiscalInfo is not null && !_fiscalInfoStale);

    /// <summary>Saklanan mali bilgiyi bayat işaretler; sonraki HasPairing false döner.</summary>
    protected void MarkFiscalInfoStale() => _fiscalInfoStale = FiscalInfo is not null;

    protected void ApplyFiscalInfo(TokenFiscalInfo info)
    {
        // Validation runs before assignment. Info that fails validation throws and leaves the
        // previous FiscalInfo and stale flag unchanged.
        TokenBasketMapper.ValidateSections(info, Departments.Mappings);
        FiscalInfo = info;
        _fiscalInfoStale = false;
    }

    /// <summary>Bu sepet kimliğinin gönderimi belirsiz mi kaldı.</summary>
    protected bool WasSentUncertain(string basketId) => _uncertain.Contains(basketId);

    /// <summary>Gönderilmekte olan sepetin kimliği tüketildi: aynı adisyonun sonraki denemesi
    /// yeni kimlik alır.</summary>
    protected void MarkBasketConsumed() {
        // Math.Max keeps the counter from moving backward, and the default is 1. It has no effect
        // outside a keyed submit.
        if (_submitKey is not null)
            _nextAttempt[_submitKey] = Math.Max(_nextAttempt.GetValueOrDefault(_submitKey, 1), _submitAttempt + 1);
    }

    /// <summary>Sonucu belirsiz gönderim için operatöre yol gösteren kurtarma hatası.</summary>
    protected static FiscalException Uncertain(string basketId, string reason) => new(
        FiscalErrorCode.RecoveryRequired,
        reason + " Satışın sonucu Token'dan doğrulanacak (sepet " + basketId + "). Müşteriden yeniden "
        + "ödeme istemeyin: aynı adisyonun yeniden denemesi önce aynı sepetin sonucunu sorgular, ikinci tahsilat ve ikinci fiş olmaz.");

    /// <summary>Satış anahtarı ve deneme numarasından deterministik sepet kimliği (GUID):
    /// SHA-256'nın ilk 16 baytı + sürüm/varyant bitleri. Aynı girdi → aynı sepet.</summary>
    public static string DeriveBasketId(string saleKey, int attempt) {
        // The hash input joins a fixed prefix, the sale key and the attempt with '|'. Changing any
        // part changes every derived id, and then a retry of an already-sent sale would no longer
        // query the same basket.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"pelrito-token-basket|{saleKey}|{attempt}"));
        byte[] bytes = hash.AsSpan(0, 16).ToArray();
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);  // sürüm 5
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);  // DCE varyant
        // bigEndian keeps the bytes in hash order, so the version and variant bits set above land
        // in their GUID positions. The same key and attempt always give the same string.
        return new Guid(bytes, bigEndian: true).ToString();
    }

    /// <summary>Ödeme başlamadan vazgeçiş — açık sepet ödeme/fiş öncesiyse (Completed yok,
    /// Submit çağrılmamış) ÖKC'de hiçbir şey yok: sepet buharlaşır (true).</summary>
    protected override bool DiscardUnsentReceipt()
    {
        var basket = _basket;
        // A basket that was submitted or completed may exist on the device, so it is never
        // discarded silently.
        if (basket is null || basket.Submitted || _completed is not null) return false;
        _basket = null;
        return true;
    }

    // ---------- contract ----------

    protected sealed override async Task<FiscalResult> ExecuteOperationAsync(GmpOperation operation, CancellationToken ct)
    {
        switch (operation)
        {
            case GmpOperation.Status:
                await QueryStatusAsync(ct).ConfigureAwait(false);
                return FiscalResult.Ok(Now);
            case GmpOperation.CashierLogin:
                return FiscalResult.Ok(Now);
            case GmpOperation.BeginReceipt begin:
                // The sale key falls back to the header's ReferenceId, and the footer falls back
                // to empty. The hints come through AsyncLocal from ProcessReceiptAsync.
                _basket = new Basket(SaleKeyHint.Value ?? begin.Header.ReferenceId, begin.Header, FooterHint.Value ?? Array.Empty<string>());
                _completed = null;
                return FiscalResult.Ok(Now);
            case GmpOperation.AddLine line:
                RequireOpen().Lines.Add((line.Line, line.DepartmentNo));
                return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };
            case GmpOperation.Discount discount:
                RequireOpen().ReceiptDiscount = discount.Adjustment;
                return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };
            case GmpOperation.Subtotal:
                return FiscalResult.Ok(Now) with { Totals = RequireOpen().Totals() };
            case GmpOperation.Payment payment:
                return await AddPaymentAsync(payment.Value, ct).ConfigureAwait(false);
            case GmpOperation.CloseReceipt:
                // Ödeme tamamlanmadıysa belirsiz gönderimin sonucu sorgulanır.
                if (_completed is null) return await RetryCloseAsync(ct).ConfigureAwait(false);
                // The stored result keeps its data, but the timestamp is refreshed to close time.
                var closed = _completed with { Timestamp = Now };
                _basket = null;
                _completed = null;
                return closed;
            case GmpOperation.VoidReceipt:
                if (_completed is not null)
                    throw new FiscalException(FiscalErrorCode.InvalidState,
                        "Tamamlanmış Token satışı yazılımdan iptal edilmez; iptal/iade ÖKC üzerinden yapılır.");
                var open = _basket;
                _basket = null;
                // _basket is cleared before these checks, so the open basket is dropped even when
                // this throws.
                if (open is not null && open.Submitted && open.Uncertain)
                    throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                        "Token sepetinin sonucu doğrulanmadan iptal edilmez; sonuç Token'dan sorgulanacak.");
                // A basket that was already withdrawn is not cancelled a second time.
                if (open is not null && open.Submitted && !open.Withdrawn && open.Id is { } basketId)
                    await CancelSubmittedBasketAsync(basketId, ct).ConfigureAwait(false);
                return FiscalResult.Ok(Now);
            case GmpOperation.XReport or GmpOperation.ZReport:
                throw new FiscalException(FiscalErrorCode.NotConfigured,
                    "Token sepet protokolünde X/Z raporu komutu yok; Z raporu ÖKC üzerinden alınır (Token Z-Raporu servisi ayrı API'dir, teyit edilecek).");
            case GmpOperation.PrintInfoReceipt info:
                return await SubmitInfoReceiptAsync(info.Receipt, ct).ConfigureAwait(false);
            default:
                throw new FiscalException(FiscalErrorCode.InvalidState,
                    $"Desteklenmeyen işlem: {operation.GetType().Name}.");
        }
    }

    // Ödeme toplamı karşılanınca sepet gönderilir. Kimlik reddedilirse yeni kimlikle
    // (tavana kadar) yeniden denenir; belirsiz gönderim Close'ta sorgu-kurtarma için kaydedilir.
    private async Task<FiscalResult> AddPaymentAsync(FiscalPayment payment, CancellationToken ct) {
        var basket = RequireOpen();
        if (basket.Submitted) throw new FiscalException(FiscalErrorCode.InvalidState, "Sepet zaten ÖKC'ye gönderildi.");
        basket.Payments.Add(payment);
        var totals = basket.Totals();
        // The comparison is "below total". A payment that meets or exceeds the total triggers the
        // submit, and a short one only returns running totals.
        if (basket.Payments.Sum(p => p.Amount) < totals.Total) return FiscalResult.Ok(Now) with { Totals = totals };
        var key = basket.SaleKey;
        // Keyed sales start at attempt 1 unless an earlier try advanced the counter. A sale with
        // no key gets a random GUID, so attempt 0 is never hashed.
        int attempt = key is null ? 0 : _nextAttempt.GetValueOrDefault(key, 1);
        var cardIdx = basket.Payments.Select((p, i) => (p, i)).Where(x => x.p.Type == FiscalPaymentType.Card).Select(x => x.i).ToList();
        TokenSaleResult sale;
        FiscalResult result;
        while (true)
        {
            // Sepet kimliği gönderimden önce bilinir: zaman aşımı/sorgu buna dayanır.
            var basketId = key is null ? Guid.NewGuid().ToString() : DeriveBasketId(key, attempt);
            var basket2 = BuildBasket(basket, totals.Total, basketId);
            // Id and Submitted are set before sending. If the send times out, the basket stays
            // marked submitted with a known id, which VoidReceipt and Close depend on.
            basket.Id = basketId;
            basket.Submitted = true;
            LastSubmittedBasket = basket2;
            // These fields let MarkBasketConsumed, which a concrete adapter calls while the submit
            // is in flight, bump the counter for this key and attempt. The finally block clears
            // the key after every outcome.
            _submitKey = key;
            _submitAttempt = attempt;
            try
            {
                sale = await SubmitTrackedAsync(basket2, ct).ConfigureAwait(false);
                break;
            }
            catch (BasketIdTakenException) when (key is not null && attempt < MaxBasketAttempts)
            {
                // Sepet kimliği tek seferlik — yeni kimlikle tekrar.
                attempt++;
                // The new attempt is stored, not just kept in the loop, so a later payment on the
                // same key starts past the rejected id.
                _nextAttempt[key] = attempt;
            }
            catch (BasketIdTakenException)
            {
                // Tavan: sonsuz döngü yok, sessiz yeni sepet de yok.
                throw new FiscalException(FiscalErrorCode.RecoveryRequired,
                    $"Bu adisyon için {MaxBasketAttempts} Token sepeti kullanılmış; yeni sepet gönderilmedi. " +
                    "Cihazdaki satışları kontrol edip kurtarmadan çözün.");
            }
            catch (FiscalException ex) when (ex.Code == FiscalErrorCode.RecoveryRequired)
            {
                // Gönderim belirsiz — fiş cihazda olabilir: sessiz retry yok. Close bu kayıttaki
                // kimlikle sonucu sorgular.
                basket.Uncertain = true;
                // Both the id set and the Pending record are written before rethrowing, so Close
                // can query this exact basket id.
                _uncertain.Add(basketId);
                _lastUncertain = new Pending(basketId, key, basket.Payments.ToArray(), cardIdx, totals);
                throw;
            }
            catch (FiscalException)
            {
                basket.Submitted = false; // ÖKC reddetti — sepet açık kalıyor, düzeltip tekrar ödenir
                throw;
            }
            finally { _submitKey = null; }
        }
        // Card indices are positions in the payment list, captured before submission, so the
        // mapper can pair results with card payments.
        result = TokenBasketMapper.ToResult(sale, Now, cardIdx, basket.Payments);
        _uncertain.Remove(basket.Id);
        // A rejected sale is returned, not thrown. The basket keeps Submitted set and no Pending
        // record is created.
        if (!result.Success)
        {
            // Reddedilen deneme tamamlanmadı: sonraki deneme yeni kimlik alır.
            if (key is not null) _nextAttempt[key] = Math.Max(_nextAttempt.GetValueOrDefault(key, 1), attempt + 1);
            return result;
        }
        // Success drops the counter, so the next sale with this key begins again at attempt 1.
        if (key is not null) _nextAttempt.Remove(key);
        if (_lastUncertain?.BasketId == basket.Id) _lastUncertain = null;
        // Once _completed is set, RequireOpen refuses the basket, so lines and payments are
        // blocked until CloseReceipt.
        _completed = result with { Totals = totals };
        return FiscalResult.Ok(Now) with { Totals = totals, ReceiptNo = result.ReceiptNo, ZNo = result.ZNo };
    }

    private async Task<FiscalResult> RetryCloseAsync(CancellationToken ct)
    {
        // Only the most recent uncertain submission is kept, so Close can recover only that one.
        var pending = _lastUncertain;
        if (pending is null || (_basket is not null && pending.BasketId != _basket.Id)) throw new FiscalException(
            FiscalErrorCode.PaymentIncomplete, "Token sepeti henüz gönderilmedi (ödeme toplamı karşılanmadı).");
        var sale = await QuerySaleAsync(pending.BasketId, ct).ConfigureAwait(false);
        if (sale is null) throw new FiscalException(FiscalErrorCode.RecoveryRequired, "Token sepetinin (sepet " + pending.BasketId
            + ") sonucu henüz gelmedi; müşteri cihazda ödemeyi tamamlayınca yeniden deneyin.");
        // The record is cleared only after the query returns a result. A null result throws first
        // and keeps the record for another Close.
        _lastUncertain = null;
        _uncertain.Remove(pending.BasketId);
        var result = TokenBasketMapper.ToResult(sale, Now, pending.CardIndices, pending.Payments);
        if (!result.Success)
        {
            if (pending.SaleKey is not null)
                _nextAttempt[pending.SaleKey] = _nextAttempt.GetValueOrDefault(pending.SaleKey, 1) + 1;
            throw new FiscalException(result.ErrorCode, result.ErrorMessage ?? "Token satışı tamamlanmadı.");
        }
        if (pending.SaleKey is not null) _nextAttempt.Remove(pending.SaleKey);
        return result with { Totals = pending.Totals, Timestamp = Now };
    }

    /// <summary>
    /// Transport failures are split by whether the command reached the device. Undelivered becomes
    /// ConnectionLost, and delivered or HTTP failures become a RecoveryRequired error tied to the
    /// basket id.
    /// </summary>
    private async Task<TokenSaleResult> SubmitTrackedAsync(TokenBasket basket, CancellationToken ct)
    {
        try { return await SubmitWithDeadlineAsync(basket, ct).ConfigureAwait(false); }
        catch (FiscalTransientException ex)
        {
            // Komut iletilmediyse sepet ÖKC'de yok — kurtarma gerekmez; iletildiyse sonuç belirsiz.
            throw ex.CommandDelivered
                ? Uncertain(basket.BasketId, "Token ile bağlantı sepet gönderilirken koptu.")
                : new FiscalException(FiscalErrorCode.ConnectionLost, "Token ÖKC'ye ulaşılamadı; sepet gönderilmedi, ödeme alınmadı.", ex);
        }
        catch (HttpRequestException) { throw Uncertain(basket.BasketId, "Token ile bağlantı sepet gönderilirken koptu."); }
    }

    // Müşteri etkileşimli ödemeler (kart, yemek kartı) için süre, etkileşimli ödeme sayısı ×
    // Timeouts.CardPaymentTimeoutMs ile sınırlanır; süre dolarsa sonuç belirsizdir.
    private async Task<TokenSaleResult> SubmitWithDeadlineAsync(TokenBasket basket, CancellationToken ct) {
        // 3 = kart, 7 = yemek kartı.
        int interactiveCount = basket.PaymentItems?.Count(p => p.Type is 3 or 7) ?? 0;
        // With no card or meal-card items, the caller's token governs the send. Any cancellation
        // is then treated as a timeout and goes to AfterTimeoutAsync.
        if (interactiveCount == 0)
        {
            try { return await SubmitBasketAsync(basket, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return await AfterTimeoutAsync(basket, false, "Token ÖKC satış sonucunu zamanında döndürmedi; fiş basılmış olabilir.").ConfigureAwait(false); }
        }
        // The budget scales with interactive payments. For example, two card payments with
        // CardPaymentTimeoutMs 90000 give 180000 ms, which is 180 s. The cast to long comes before
        // the multiply so a large product cannot overflow int.
        var budget = TimeSpan.FromMilliseconds(
            (long)Options.Timeouts.CardPaymentTimeoutMs * interactiveCount);
        using var budgetCts = new CancellationTokenSource(budget);
        try { return await SubmitBasketAsync(basket, budgetCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (budgetCts.IsCancellationRequested) {
            return await AfterTimeoutAsync(basket, true, $"Token ÖKC {budget.TotalSeconds:0} sn içinde satış sonucu döndürmedi; müşteri hâlâ ödüyor olabilir.")
                .ConfigureAwait(false);
        }
    }

    // Belirsiz gönderim: ek kurtarma sonuç bulamazsa Uncertain.
    private async Task<TokenSaleResult> AfterTimeoutAsync(TokenBasket basket, bool interactive, string reason)
        => await ResolveAfterTimeoutAsync(basket, interactive).ConfigureAwait(false)
           ?? throw Uncertain(basket.BasketId, reason);

    private TokenBasket BuildBasket(Basket basket, decimal total, string basketId)
    {
        var items = basket.Lines.Select(l => TokenBasketMapper.MapLine(l.Line, l.DepartmentNo)).ToList();
        // The adjustment is computed on the sum of line nets. Only a positive amount is sent,
        // converted to kuruş.
        var adjustment = FiscalMath.AdjustmentAmount(basket.Lines.Sum(l => FiscalMath.LineNet(l.Line)), basket.ReceiptDiscount);
        return new TokenBasket
        {
            BasketId = basketId,
            DocumentType = 0,
            Items = items,
            PaymentItems = TokenBasketMapper.MapPayments(basket.Payments, total, ResolvePaymentType),
            CustomerInfo = TokenBasketMapper.MapCustomer(basket.Header.Customer),
            Adjust = adjustment > 0m ? new TokenAdjust { Description = basket.ReceiptDiscount?.Label ?? "İndirim", DiscountOrSurcharge = 0, Type = 0, Value = TokenBasketMapper.ToKurus(adjustment) } : null,
            // Fiş altlığı satırları sepet notu olarak gönderilir.
            Note = basket.Footer.Count > 0 ? string.Join("\n", basket.Footer) : null,
        };
    }

    /// <summary>Bilgi fişi (avans / cari tahsilat): müşteri bilgisi + KDV'siz tutar (kuruş)
    /// + varsa ödemeler.</summary>
    private async Task<FiscalResult> SubmitInfoReceiptAsync(InfoReceipt receipt, CancellationToken ct)
    {
        // Unsupported kinds throw before the customer check, so the message names the kind and not
        // the missing customer.
        int documentType = receipt.Kind switch
        {
            InfoReceiptKind.CurrentAccountCollection => 9002,
            InfoReceiptKind.Advance => 9000,
            _ => throw new FiscalException(FiscalErrorCode.NotConfigured,
                $"Token adaptörü {receipt.Kind} bilgi fişini desteklemiyor (örnek sepet KDV'li satır istiyor; teyit edilecek)."),
        };
        if (receipt.Customer is null)
            throw new FiscalException(FiscalErrorCode.ValidationError, "Avans/cari tahsilat bilgi fişi müşteri TCKN/VKN ister.");
        // Info receipts use a random id and never enter the attempt counter or the Pending record.
        var basket = new TokenBasket
        {
            BasketId = Guid.NewGuid().ToString(),
            DocumentType = documentType,
            CustomerInfo = new TokenCustomerInfo { TaxId = receipt.Customer.TaxId, Name = receipt.Customer.Name },
            TaxFreeAmount = TokenBasketMapper.ToKurus(receipt.Amount),
            PaymentItems = receipt.Payments.Count > 0
                ? TokenBasketMapper.MapPayments(receipt.Payments, receipt.Amount, ResolvePaymentType)
                : null,
        };
        LastSubmittedBasket = basket;
        var sale = await SubmitTrackedAsync(basket, ct).ConfigureAwait(false);
        // Info receipts pass no card indices.
        return TokenBasketMapper.ToResult(sale, Now, [], receipt.Payments);
    }

    // Ödeme tipinden Token ödeme tipi ve operatör kimliği: 1 nakit, 3 kart, 7 yemek kartı;
    // diğerleri Fiscal:Connection:Extra:Token.PaymentType.{etiket} ayarından.
    protected virtual (int Type, int? OperatorId) ResolvePaymentType(FiscalPayment payment) => payment.Type switch
    {
        FiscalPaymentType.Cash => (1, null),
        FiscalPaymentType.Card => (3, ExtraInt("Token.CardOperator")),
        FiscalPaymentType.MealCard => (7, payment.Label is null ? null : ExtraInt("Token.FoodOperator." + payment.Label)),
        _ => (ExtraInt("Token.PaymentType." + payment.Label) ?? throw new FiscalException(FiscalErrorCode.NotConfigured,
            $"'{payment.Label}' ödemesinin Token karşılığı tanımlı değil. Fiscal:Connection:Extra:Token.PaymentType.{payment.Label} = Token ödeme tipi " +
            $"(ör. 17 Açık Hesap, 14 E-Para, 11 Puan, 20 Hediye Kartı) — mali müşavirle seçin."), null),
    };

    // Yapılandırma birimi: Fiscal:Connection:Extra.
    protected int? ExtraInt(string key) => Connection.Extra.TryGetValue(key, out var value) && int.TryParse(value, out var parsed) ? parsed : null;
    protected string? Extra(string key) => Connection.Extra.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// A completed basket counts as not open, so it cannot be modified.
    /// </summary>
    private Basket RequireOpen() => _basket is not null && _completed is null
        ? _basket : throw new FiscalException(FiscalErrorCode.NoOpenReceipt, "Açık Token sepeti yok.");
    protected void MarkBasketWithdrawn() {
        // Geri çekilmiş sepet: iptal ikinci kez geri çekmeye gitmesin diye.
        var b = _basket; if (b is not null) b.Withdrawn = true;
        // Geri çekilen sepetin kimliği de tüketilmiş: sonraki denemeye taze kimlik.
        MarkBasketConsumed();
    }

    /// <summary>
    /// AsyncLocal values follow each async flow, so concurrent receipts don't see each other's
    /// footer or sale key.
    /// </summary>
    private static readonly AsyncLocal<IReadOnlyList<string>?> FooterHint = new();
    private static readonly AsyncLocal<string?> SaleKeyHint = new();

    protected sealed class BasketIdTakenException : Exception
    {
        public BasketIdTakenException() : base("Token sepet kimliği daha önce kullanılmış.") { }
    }

    private sealed record Pending(string BasketId, string? SaleKey, IReadOnlyList<FiscalPayment> Payments,
        IReadOnlyList<int> CardIndices, FiscalTotals Totals);

    private sealed class Basket(string? saleKey, FiscalReceiptHeader header, IReadOnlyList<string> footer)
    {
        public string? SaleKey { get; } = saleKey;
        public string? Id { get; set; } // gönderimde atanır
        public FiscalReceiptHeader Header { get; } = header;
        public IReadOnlyList<string> Footer { get; } = footer;
        public List<(FiscalLine Line, int DepartmentNo)> Lines { get; } = [];
        public FiscalAdjustment? ReceiptDiscount { get; set; }
        public List<FiscalPayment> Payments { get; } = [];
        public bool Submitted { get; set; }
        public bool Uncertain { get; set; }
        public bool Withdrawn { get; set; }
        public FiscalTotals Totals() => FiscalMath.ComputeTotals(Lines.Select(l => (l.Line, (int?)l.DepartmentNo)), ReceiptDiscount, Payments);
    }
}
