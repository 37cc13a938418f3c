/*
 * HTTP transport and shared helpers for the Pavo device adapter. SendAsync builds each request
 * from a deep copy of the payload and stamps it with a transaction handle taken from the stored
 * pairing state. It posts through PostRawAsync, whose handler checks the device certificate's
 * SHA-256 against a pinned value, and on certain error codes it adjusts the sequence, swaps the
 * fingerprint or re-pairs before retrying. The remaining helpers read connection extras, normalise
 * serials and keys, and pick new Z report numbers out of a parsed Z list.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvotec.Pos.Fiscal.Adapters.Gmp;
using Galvotec.Pos.Fiscal.Models;
using Galvotec.Pos.Fiscal.Vendors.Pavo;

namespace Galvotec.Pos.Fiscal.Vendors;

public sealed partial class PavoFiscalAdapter : GmpVendorAdapterBase, IFiscalSaleRegistry,
    IFiscalPendingSales, IFiscalBankEndOfDay, IFiscalSplitReceiptPolicy,
    IFiscalPaymentAbort, IFiscalDeviceEDocumentIssuer, IFiscalPartialReturn, IFiscalZBaseline
{
    /// <summary>
    /// Flows along with the async call chain, so a value set in one logical operation is not seen
    /// by concurrent ones.
    /// </summary>
    private static readonly AsyncLocal<FiscalReceipt?> ReceiptHint = new();

    private static readonly JsonSerializerOptions JsonWrite = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly TimeSpan ZClockTolerance = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan KnownZRecentWindow = TimeSpan.FromHours(12);
    private static readonly TimeSpan ClockSkewLimit = TimeSpan.FromSeconds(270);

    /// <summary>
    /// Each attempt re-reads the stored state and takes a new sequence number, so a retry never
    /// resends a stale handle.
    /// </summary>
    private async Task<JsonNode?> SendAsync(string path, JsonObject? payload,
        CancellationToken ct, bool delivered = false)
    {
        int attempt = 0;
        while (true)
        {
            var state = _store.State;
            if (state.Fingerprint is null || state.SerialNumber is null)
                throw new FiscalException(FiscalErrorCode.NotConnected,
                    "Pavo cihazıyla eşleşme yok.");

            // Cloning leaves the caller's payload unchanged, so it can be rebuilt on every loop
            // pass.
            var body = payload is null ? new JsonObject() : (JsonObject)payload.DeepClone();
            body["TransactionHandle"] = PavoProtocol.Handle(new PavoHandle(
                state.SerialNumber, state.Fingerprint, _store.NextSequence(), Now));

            var root = await PostRawAsync(path, body, ct, delivered).ConfigureAwait(false);
            var code = ErrorCode(root);

            // Null means HasError was false; the response's Data node is the result.
            if (code is null)
                return root?["Data"];
            // This error is treated as "nothing to report" rather than a failure.
            if (PavoProtocol.Str(root?["ErrorCode"]) == "NoPendingSales")
                return null;

            // Code 73 on the first attempt only advances the stored sequence and retries; a second
            // 73 falls through to re-pairing below.
            if (code == 73 && attempt == 0)
            {
                _store.Bump(_store.State.Sequence + 1);
                attempt++;
                continue;
            }

            // The alternate fingerprint is used at most once and then cleared.
            if (code == 74 && attempt == 0 && _altFingerprint is { } alt)
            {
                _store.Update(s => s with { Fingerprint = alt });
                _altFingerprint = null;
                attempt++;
                continue;
            }

            // attempt may be 0 or 1 here, so re-pairing can run after one earlier retry; by the
            // third failure the loop throws instead.
            if ((code is 71 or 73 or 74) && attempt <= 1)
            {
                _store.Update(s => s with { Sequence = 0 });
                await PairAsync(ct).ConfigureAwait(false);
                attempt++;
                continue;
            }

            // code is non-null here; a missing HasError/ErrorCode pair would have returned above.
            throw new PavoApiException(code.Value, Message(root));
        }
    }

    /// <summary>
    /// Returns the whole parsed response root, with no error-code check; callers inspect HasError
    /// themselves.
    /// </summary>
    private async Task<JsonNode?> PostRawAsync(string path, JsonObject body,
        CancellationToken ct, bool delivered = false)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
        req.Content = new StringContent(body.ToJsonString(JsonWrite), Encoding.UTF8,
            "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (IsCertificateMismatch(ex))
        {
            throw new FiscalException(FiscalErrorCode.NotConfigured,
                "Pavo cihazının güvenlik sertifikası eşleşmedeki sertifikayla " +
                "aynı değil. Cihaz değiştiyse ya da PavoPay yeniden kurulduysa " +
                "Pelrito destekten eşleşmeyi sıfırlatın; değişmediyse ağda başka " +
                "bir cihaz Pavo gibi davranıyor olabilir.", ex);
        }
        catch (HttpRequestException ex)
        {
            // Socket, name-resolution and connection errors mean the request never reached the
            // device.
            bool unreached =
                ex.InnerException is System.Net.Sockets.SocketException ||
                ex.HttpRequestError is
                    HttpRequestError.NameResolutionError or
                    HttpRequestError.ConnectionError;
            // The flag is true only when the caller said the request was delivered and the failure
            // was not one of the unreached kinds.
            throw new FiscalTransientException(
                "Pavo cihazına ulaşılamadı (" + BaseUrl + "): " + ex.Message,
                delivered && !unreached, ex);
        }

        using (resp)
        {
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A blank body is reported as a device error whatever the HTTP status.
            if (string.IsNullOrWhiteSpace(raw))
                throw new FiscalException(FiscalErrorCode.DeviceError,
                    $"Pavo boş yanıt verdi (HTTP {(int)resp.StatusCode}, {path}).");
            try
            {
                return JsonNode.Parse(raw);
            }
            catch (JsonException)
            {
                throw new FiscalException(FiscalErrorCode.DeviceError,
                    $"Pavo yanıtı okunamadı (HTTP {(int)resp.StatusCode}, {path}).");
            }
        }
    }

    /// <summary>
    /// Returns null for success, the device's ErrorCode when HasError is true, and 0 when the root
    /// is null or the code is missing.
    /// </summary>
    private static int? ErrorCode(JsonNode? root)
    {
        if (root is null)
            return 0;
        return PavoProtocol.Bool(root["HasError"])
            ? PavoProtocol.Int(root["ErrorCode"]) ?? 0
            : null;
    }

    private static string Message(JsonNode? root) =>
        PavoProtocol.Str(root?["ErrorMessage"]) ??
        PavoProtocol.Str(root?["Message"]) ??
        "Pavo işlemi reddetti.";

    /// <summary>
    /// Used on raw PostRawAsync results; any non-null ErrorCode, including 0, becomes an exception.
    /// </summary>
    private static void ThrowIfError(JsonNode? root, string op)
    {
        if (ErrorCode(root) is { } code)
            throw new PavoApiException(code, "Pavo " + op + " başarısız: " + Message(root))
                .ToFiscal();
    }

    /// <summary>
    /// The callback replaces default certificate validation; only the SHA-256 pin is compared.
    /// </summary>
    private HttpMessageHandler CreateHandler()
        => new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert is null) return false;
                var seen = System.Convert.ToHexString(
                    SHA256.HashData(cert.RawData));
                // Recorded before the comparison so IsCertificateMismatch can tell a pin failure
                // apart from other TLS errors.
                _lastSeenCertificate = seen;
                var pinned = _store.State.CertificateSha256;
                // With no pin stored, any certificate is accepted.
                return pinned is null ||
                       string.Equals(pinned, seen, StringComparison.OrdinalIgnoreCase);
            }
        };

    /// <summary>
    /// True only when pinning is active, the last seen hash differs from the pin and the failure
    /// came from TLS authentication.
    /// </summary>
    private bool IsCertificateMismatch(HttpRequestException ex) =>
        !Insecure &&
        _store.State.CertificateSha256 is { } pinned &&
        _lastSeenCertificate is { } seen &&
        !string.Equals(pinned, seen, StringComparison.OrdinalIgnoreCase) &&
        ex.InnerException is System.Security.Authentication.AuthenticationException;

    /// <summary>
    /// Keeps letters and digits of the reference, capped at 20; for example "AB-12/34" gives
    /// "AB1234". A blank reference, or one with no letters or digits, yields the first 20 hex
    /// characters of a new GUID.
    /// </summary>
    private static string DeriveSaleKey(string? referenceId)
    {
        var key = string.IsNullOrWhiteSpace(referenceId)
            ? Guid.NewGuid().ToString("N")
            : new string(referenceId.Where(char.IsLetterOrDigit).ToArray());
        return key.Length > 20
            ? key[..20]
            : key.Length > 0 ? key : Guid.NewGuid().ToString("N")[..20];
    }

    /// <summary>
    /// Gives the prefix plus 16 uppercase hex characters, 24 characters in all.
    /// </summary>
    private static string NewFingerprint() =>
        "PELRITO-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();

    /// <summary>
    /// Defaults to 2000 ms when the extra is missing or not an integer.
    /// </summary>
    private TimeSpan PollInterval =>
        TimeSpan.FromMilliseconds(ExtraInt(PollIntervalKey) ?? 2000);

    /// <summary>
    /// Missing or whitespace-only values read as null; others are trimmed.
    /// </summary>
    private string? Extra(string key) =>
        Connection.Extra.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;

    private string? ConfiguredSerial =>
        Extra(SerialNoKey) is { } raw && NormalizeSerial(raw) is { Length: > 0 } serial
            ? serial
            : null;

    public static string NormalizeSerial(string value) =>
        new(value.Trim().ToUpperInvariant().Replace("İ", "I", StringComparison.Ordinal)
            .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Accepts 6 to 32 characters after normalisation.
    /// </summary>
    private static bool LooksLikeSerial(string value) =>
        NormalizeSerial(value).Length is >= 6 and <= 32;

    /// <summary>
    /// Pings with only a fingerprint and sequence 1 to read the device's serial before pairing.
    /// </summary>
    private async Task<string?> ProbeSerialAsync(string fingerprint, CancellationToken ct)
    {
        JsonNode? root;
        try
        {
            root = await PostRawAsync("/Ping", new JsonObject
            {
                ["TransactionHandle"] = PavoProtocol.Handle(
                    new PavoHandle(null!, fingerprint, 1, Now)),
            }, ct, false).ConfigureAwait(false);
        }
        catch (FiscalException ex) when (ex is not FiscalTransientException)
        {
            // Non-transient failures mean no serial; transient ones propagate to the caller.
            return null;
        }

        // HasError is not checked; only a serial that normalises to a plausible length is
        // returned.
        var serial = PavoProtocol.Str(root?["TransactionHandle"]?["SerialNumber"]);
        return serial is not null && LooksLikeSerial(serial) ? NormalizeSerial(serial) : null;
    }

    private int? ExtraInt(string key) =>
        Extra(key) is { } v && int.TryParse(v, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// Only a case-insensitive "true" turns a flag on.
    /// </summary>
    private bool Flag(string key) =>
        string.Equals(Extra(key), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On by default; only an explicit "false" disables it.
    /// </summary>
    private bool SkipPaymentSummary =>
        !string.Equals(Extra(SkipPaymentSummaryKey), "false",
            StringComparison.OrdinalIgnoreCase);

    private static string Trim(string s, int max) =>
        s.Length <= max ? s : s[..max];

    /// <summary>
    /// Removes ASCII spaces only, for loose text comparison.
    /// </summary>
    private static string Normalize(string s) =>
        s.ToUpperInvariant().Replace("İ", "I", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);

    /// <summary>
    /// Lowercase Turkish labels; every type not listed maps to the generic label.
    /// </summary>
    private static string TypeText(FiscalPaymentType t) => t switch
    {
        FiscalPaymentType.Cash => "nakit",
        FiscalPaymentType.Card => "kart",
        FiscalPaymentType.MealCard => "yemek kartı",
        _ => "diğer",
    };

    /// <summary>
    /// A receipt counts as open only while a basket exists and no completed result is set.
    /// </summary>
    private Basket RequireOpen() =>
        _basket is { } b && _completed is null
            ? b
            : throw new FiscalException(FiscalErrorCode.NoOpenReceipt,
                "Açık Pavo satışı yok.");

    /// <summary>
    /// Slides the deadline forward by one window but never past the hard deadline; with a 30 s
    /// window and the hard deadline 20 s away, it lands on the hard deadline.
    /// </summary>
    private void ExtendDeadline(ref PollDeadline state)
    {
        state.deadline = Now + state.window;
        if (state.deadline > state.hardDeadline) state.deadline = state.hardDeadline;
    }

    private readonly record struct MealRoute(int Mediator, bool External = false);

    /// <summary>
    /// Reports and Error come from a Z list query; only Kind Ok makes the lookup methods return a
    /// number.
    /// </summary>
    private sealed record ZList(
        PavoFiscalAdapter.ZListKind Kind,
        IReadOnlyList<(int ZNo, DateTime? At)> Reports,
        string? Error)
    {
        public IReadOnlyList<JsonNode> Batches { get; init; } = Array.Empty<JsonNode>();

        /// <summary>
        /// Null for an empty list rather than throwing.
        /// </summary>
        public int? MaxZNo => Reports.Count == 0
            ? null
            : Reports.Max(r => r.ZNo);

        /// <summary>
        /// With a baseline of 41 and reports 40, 42 and 43, returns 43; with no baseline, uses
        /// reports dated no earlier than the send time minus the tolerance. Max over no candidates
        /// gives null.
        /// </summary>
        public int? NewZSince(PavoPendingZ marker, TimeSpan tolerance)
        {
            if (Kind != ZListKind.Ok) return null;
            var baseline = marker.BaselineZNo;
            var candidates = baseline is { } b
                ? Reports.Where(r => r.ZNo > b)
                : Reports.Where(r => r.At is { } at &&
                                     at >= marker.SentAt.LocalDateTime - tolerance);
            return candidates.Select(r => (int?)r.ZNo).Max();
        }

        /// <summary>
        /// Needs a known baseline; a positive ZNo compares numbers, otherwise TakenAt compares
        /// times strictly after, and with neither nothing matches.
        /// </summary>
        public int? NewZAfterKnown(FiscalZBaseline? known, DateTimeOffset now, TimeSpan recent)
        {
            if (Kind != ZListKind.Ok || known is null) return null;
            IEnumerable<(int ZNo, DateTime? At)> candidates = known.ZNo is > 0
                ? Reports.Where(r => r.ZNo > known.ZNo)
                : known.TakenAt is { } taken
                    ? Reports.Where(r => r.At is { } at && at > taken.LocalDateTime)
                    : Array.Empty<(int ZNo, DateTime? At)>();
            // Candidates older than the recent window are dropped; undated reports are kept. With
            // a 12 h window, a report dated 15 h ago is ignored.
            var floor = now.LocalDateTime - recent;
            return candidates
                .Where(r => r.At is null || r.At >= floor)
                .Select(r => (int?)r.ZNo)
                .Max();
        }
    }

    private sealed partial record MissingPayment(
        JsonObject Item,
        bool External,
        decimal Amount,
        bool Interactive);
}
