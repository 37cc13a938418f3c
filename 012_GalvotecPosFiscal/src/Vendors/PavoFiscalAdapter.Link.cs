using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Fiscal.Vendors;

/// <summary>
/// Pavo bağlantısı: HTTPS (4567, sertifika eşlemeyle sabitlenir) ya da TLS'siz 4568 üzerinden Rest
/// entegrasyonu; eşleşme <see cref="PavoPairingStore"/>'da kalıcıdır. Ayarlar Fiscal:Connection:Extra
/// altında "Pavo." önekiyle verilir.
/// </summary>
public sealed partial class PavoFiscalAdapter
{
    private const string RefererApp = "GalvotecPos";
    private static readonly string AppVersion = typeof(PavoFiscalAdapter).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private const string SerialNoKey = "Pavo.SerialNo";
    private const string ReceiptWidthKey = "Pavo.ReceiptWidth";
    private const string BankEodWithZKey = "Pavo.BankEodWithZ";
    private const string SplitReceiptsKey = "Pavo.SplitReceipts";
    private const string BankEodTimeoutKey = "Pavo.BankEodTimeoutSec";
    private const string RecoveryWindowKey = "Pavo.RecoveryWindowSec";
    private const string PollIntervalKey = "Pavo.PollIntervalMs";
    private const string SkipPaymentSummaryKey = "Pavo.SkipPaymentSummary";
    private const string SilentModeKey = "Pavo.SilentMode";
    private const string MealCardModeKey = "Pavo.MealCardMode";
    private const string ExternalMealMediatorKey = "Pavo.ExternalMealMediator";
    private const string MealBrandKeyPrefix = "Pavo.MealBrand.";

    /// <summary>Pavo'nun harici yemek kartı için belgelediği ödeme aracı.</summary>
    private const int DocumentedExternalMealMediator = 10;
    private const int DefaultBankEodTimeoutSec = 120;

    private const string BankEodWarningPrefix = "Banka gün sonu tamamlanamadı: ";
    private const string CardAbortedText = "Kart ödemesinden kasada vazgeçildi; ödeme alınmadı.";
    private const string XSummaryMissingText = "X raporu alındı ama özeti Pavo'dan okunamadı; raporu cihazdan kontrol edin.";

    private readonly PavoPairingStore _store;
    private readonly HttpClient _http;
    private Basket? _basket;
    private FiscalResult? _completed;
    private IReadOnlyList<Mediator>? _mediators;
    private int? _lastZNo;
    private FiscalZBaseline? _knownZ;
    private string? _altFingerprint;
    private string? _lastSeenCertificate;

    public PavoFiscalAdapter(FiscalOptions options, FiscalJournal? journal = null, TimeProvider? time = null)
        : base(FiscalVendor.Pavo, options, journal, time)
    {
        var storePath = options.Connection.PairingStorePath;
        _store = new PavoPairingStore(string.IsNullOrWhiteSpace(storePath) ? null : Path.GetDirectoryName(Path.GetFullPath(storePath)),
            options.DeviceId);
        // Zaman sınırı her çağrının iptal belirteciyle verilir.
        _http = new HttpClient(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public override string VendorName => "Pavo";
    public override string RequiredSdk => "Pavo Rest entegrasyonu (cihazda Ayarlar → Harici Entegrasyon → Rest)";

    /// <summary>4568 TLS'siz servis portudur; diğer her port TLS ile konuşur.</summary>
    private bool Insecure => Connection.Port == PavoProtocol.InsecurePort;

    private string BaseUrl =>
        $"{(Insecure ? "http" : "https")}://{Connection.Host}:{Connection.Port ?? PavoProtocol.SecurePort}";

    /// <summary>Parça ödemeler ayrı satış fişi olur; yalnız "single" ayarı tek fişte toplar.</summary>
    public bool SplitPartsAsSeparateSales =>
        !string.Equals(Extra(SplitReceiptsKey), "single", StringComparison.OrdinalIgnoreCase);

    /// <summary>Z raporuyla birlikte banka gün sonu alınır mı; yalnız "false" kapatır.</summary>
    public static bool BankEodWithZEnabled(IReadOnlyDictionary<string, string> extra) =>
        !(extra.TryGetValue(BankEodWithZKey, out var value)
          && string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase));

    /// <summary>Fişin satış anahtarı, altlığı ve para birimi BeginReceipt'e bu ipucuyla geçer.</summary>
    public override Task<FiscalResult> ProcessReceiptAsync(FiscalReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ReceiptHint.Value = receipt;
        return base.ProcessReceiptAsync(receipt, ct);
    }

    // ───────────── Bağlantı ─────────────

    protected override Task OpenTransportAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Connection.Host))
            throw new FiscalException(FiscalErrorCode.NotConfigured, "Pavo cihazının IP adresi girilmedi.");
        return Task.CompletedTask;
    }

    protected override Task CloseTransportAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Kayıtlı eşleşme ayardaki seri numarasına aitse yeniden eşleşilmez.</summary>
    protected override Task<bool> HasPairingAsync(CancellationToken ct) =>
        Task.FromResult(_store.IsPaired && (ConfiguredSerial is not { } serial || serial == _store.State.SerialNumber));

    protected override async Task PairAsync(CancellationToken ct)
    {
        // Arka plan denetimleri (FiscalPairing.Suppress) Pavo ekranına eşleşme isteği düşürmez.
        if (FiscalPairing.Suppressed)
            throw new FiscalException(FiscalErrorCode.NotConnected, PavoProtocol.PairingNeededText);
        var configured = ConfiguredSerial;
        // Seri numarası değiştiyse kayıtlı eşleşme başka cihazındır.
        if (configured is not null && _store.State.SerialNumber is { } stored && stored != configured)
            _store.Update(_ => new PavoPairingState());
        var fingerprint = _store.State.Fingerprint ?? NewFingerprint();
        var device = await ProbeSerialAsync(fingerprint, ct).ConfigureAwait(false);
        if (configured is not null && device is not null && device != configured)
            throw new FiscalException(FiscalErrorCode.NotConfigured, PavoProtocol.SerialMismatchText(configured, device));
        var serial = configured ?? device
            ?? throw new FiscalException(FiscalErrorCode.NotConfigured, PavoProtocol.SerialMissingText);

        var root = await PostRawAsync("/Pairing", new JsonObject
        {
            ["TransactionHandle"] = PavoProtocol.Handle(new PavoHandle(serial, fingerprint, 1, Now)),
        }, ct).ConfigureAwait(false);
        if (ErrorCode(root) == 71)
            throw new FiscalException(FiscalErrorCode.NotConfigured, PavoProtocol.SerialMismatchText(serial, device));
        ThrowIfError(root, "eşleşme");

        _store.Update(s => s with
        {
            SerialNumber = serial,
            Fingerprint = fingerprint,
            Sequence = Math.Max(1, s.Sequence),
            CertificateSha256 = Insecure ? null : _lastSeenCertificate ?? s.CertificateSha256,
            PairedAt = Now,
        });
    }

    /// <summary>Oturum açılışında cihazın ödeme araçları okunur; okunamazsa ayarlarla devam edilir.</summary>
    protected override async Task OpenGmpSessionAsync(CancellationToken ct)
    {
        try
        {
            var list = (await SendAsync("/GetPaymentMediators", null, ct).ConfigureAwait(false))?["PaymentMediators"] as JsonArray;
            _mediators = list?.Where(m => m is not null).Select(m => new Mediator(
                PavoProtocol.Int(m!["Id"]) ?? 0,
                PavoProtocol.Str(m["Name"]) ?? "",
                PavoProtocol.Int(m["PaymentTypeId"]) ?? 0,
                PavoProtocol.Bool(m["IsActive"]),
                PavoProtocol.Bool(m["IsExternal"]),
                ((m["Brands"] as JsonArray) ?? []).Select(b => PavoProtocol.Int(b) ?? 0).ToHashSet())).ToList();
        }
        catch (FiscalException ex) when (ex is not FiscalTransientException)
        {
            // Liste alınamazsa ödeme araçları Pavo.Mediator.* ayarlarından çözülür.
        }
    }

    protected override Task CloseGmpSessionAsync(CancellationToken ct) => Task.CompletedTask;

    // ───────────── Yerel sepet ve cihaz kayıtları ─────────────

    /// <summary>Cihaza henüz gitmemiş ya da sonucu beklenen satış.</summary>
    private sealed class Basket(string saleKey, FiscalReceiptHeader header, IReadOnlyList<string> footer, string currency)
    {
        public string SaleKey { get; } = saleKey;
        public FiscalReceiptHeader Header { get; } = header;
        public IReadOnlyList<string> Footer { get; } = footer;
        public string Currency { get; } = currency;
        public List<(FiscalLine Line, int DepartmentNo)> Lines { get; } = [];
        public FiscalAdjustment? ReceiptDiscount { get; set; }
        public List<FiscalPayment> Payments { get; } = [];
        /// <summary>Satış cihaza gönderildi; sonucu doğrulanmadan yeniden gönderilmez.</summary>
        public bool Submitted { get; set; }
        /// <summary>Kasada ödemeden vazgeçildi.</summary>
        public bool AbortRequested { get; set; }
        /// <summary>Müşterinin cihazda kart okuttuğu ödeme var.</summary>
        public bool Interactive => Payments.Any(p => p.Type is FiscalPaymentType.Card or FiscalPaymentType.MealCard);
        public FiscalTotals Totals() =>
            FiscalMath.ComputeTotals(Lines.Select(l => (l.Line, (int?)l.DepartmentNo)), ReceiptDiscount, Payments);
    }

    /// <summary>Cihazda tanımlı ödeme aracı (PaymentTypeId: 1 nakit, 2 kart, 3 yemek kartı).</summary>
    private sealed record Mediator(int Id, string Name, int PaymentTypeId, bool IsActive, bool IsExternal, IReadOnlySet<int> Brands);

    /// <summary>Askıdaki satışın ödeme eşleşmesi: eklenecek ödemeler ya da durma sebebi.</summary>
    private sealed record PaymentMatch(IReadOnlyList<MissingPayment> Missing, string? Stop, object? Detail);
}
