/*
 * Implements offline licence renewal between a till and the licence server. The till builds a
 * Challenge from its licence, a hash tag of its current fingerprint and a fresh random nonce, then
 * exports it as Base32 text with a "1." prefix. The server answers in one of two ways. It can send
 * a signed QR grant, which VerifyQrGrant checks against the challenge and a key ring. Or it can
 * send a short code holding a day count and an HMAC tag, which VerifyShortResponse recomputes from
 * the challenge and a shared secret. The till must keep its issued challenge until the answer
 * arrives, because both checks bind to its nonce.
 */
using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Offline-Verlängerung über zwei Kanäle:
///   • QR-Kanal — Kasse zeigt Challenge-QR, Lizenzserver bestätigt mit signiertem Grant-QR.
///   • Kurzcode — Lizenzserver liefert einen an die Challenge gebundenen Antwortcode.
/// </summary>
public static class OfflineRenewal
{
    public const string QrDocumentFormat = "GALVOTEC-OFR-1";

    private const int NonceBytes = 10;
    private const int FingerprintTagBytes = 8;
    /// <summary>
    /// Length of the truncated HMAC tag in a short response; with the day byte it also sets the
    /// minimum decoded length of 11 bytes.
    /// </summary>
    private const int ResponseTagBytes = 10;

    /// <summary>10-Byte-Nonce, Base32.</summary>
    public static string NewNonce()
    {
        Span<byte> raw = stackalloc byte[NonceBytes];
        RandomNumberGenerator.Fill(raw);
        return Base32.Encode(raw);
    }

    /// <summary>8-Byte-Tag des Geräte-Fingerprints (Base32).</summary>
    public static string FingerprintTag(IReadOnlyDictionary<string, string> fingerprint)
    {
        // Sorting keys ordinally makes the tag independent of dictionary order, e.g. {os=x, cpu=y}
        // hashes "cpu=y|os=x"; only the first 8 of the 32 SHA-256 bytes are kept.
        var normalized = fingerprint
            .OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Key + "=" + k.Value);
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", normalized)))[..FingerprintTagBytes];
        return Base32.Encode(raw);
    }

    /// <summary>Challenge (von der Kasse angefordert).</summary>
    public sealed record Challenge
    {
        public int V { get; init; } = 1;
        public Guid LicenseId { get; init; }
        public Guid DeviceId { get; init; }
        /// <summary>8-Byte-Tag des Ist-Fingerprints des lizenzierten Geräts.</summary>
        public string FpTag { get; init; } = "";
        /// <summary>10-Byte-Zufall (Replay-Schutz).</summary>
        public string Nonce { get; init; } = "";
        public DateTime CreatedAt { get; init; }
        /// <summary>Gewünschte Laufzeit in Tagen.</summary>
        public int RequestedDays { get; init; }
    }

    /// <summary>
    /// RequestedDays is clamped to 1..OfflineCodeMaxDays, with the upper bound raised to at least
    /// 1: asking for 90 days under a 30-day maximum yields 30, and a maximum of 0 yields 1.
    /// </summary>
    public static Challenge CreateChallenge(LicensePayload license, IReadOnlyDictionary<string, string> currentFingerprint,
        DateTime nowUtc, int requestedDays)
        => new()
        {
            LicenseId = license.LicenseId,
            DeviceId = license.DeviceId,
            FpTag = FingerprintTag(currentFingerprint),
            Nonce = NewNonce(),
            CreatedAt = CanonicalJson.ToUtcSeconds(nowUtc),
            RequestedDays = Math.Clamp(requestedDays, 1, Math.Max(1, license.OfflineCodeMaxDays))
        };

    /// <summary>Challenge als druckbarer Text (für den QR-Code in der Kasse).</summary>
    public static string EncodeChallenge(Challenge c)
    {
        var bytes = CanonicalJson.Serialize(c);
        return "1." + Base32.Encode(bytes);
    }

    /// <summary>Kurzer Referenz-Code aus Nonce und Challenge-Hash, in 5er-Blöcken.</summary>
    public static string ChallengeShortCode(Challenge c)
    {
        // The 5 hash bytes are appended to the 10 decoded nonce bytes before encoding, and the
        // result is grouped into blocks of 5.
        var ctx = Encoding.UTF8.GetBytes($"{c.LicenseId}|{c.DeviceId}|{c.FpTag}|{c.Nonce}|{c.RequestedDays}");
        var hash = SHA256.HashData(ctx)[..5];
        Base32.TryDecode(c.Nonce, out var nonce);
        var raw = nonce.Concat(hash).ToArray();
        return Base32.Group(Base32.Encode(raw), 5);
    }

    public static bool TryDecodeChallenge(string text, out Challenge challenge)
    {
        // Assigned before any return, so the out value is a default Challenge on every failure
        // path.
        challenge = new Challenge();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        var dot = t.IndexOf('.');
        // An optional leading "1." version prefix, matched case-insensitively, is stripped, so
        // both the prefixed and the bare Base32 form decode.
        if (dot >= 0 && t[..dot].Equals("1", StringComparison.OrdinalIgnoreCase))
            t = t[(dot + 1)..];
        if (!Base32.TryDecode(t, out var raw)) return false;
        try
        {
            challenge = CanonicalJson.Deserialize<Challenge>(raw);
            // A challenge with an empty LicenseId is rejected; any deserialization exception also
            // yields false.
            return challenge.LicenseId != Guid.Empty;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Grant (Lizenzserver → Kasse) über den QR-Kanal.</summary>
    public sealed record QrGrant
    {
        public int V { get; init; } = 1;
        public Guid LicenseId { get; init; }
        public Guid DeviceId { get; init; }
        /// <summary>Echo der Challenge — verhindert Wiederverwendung.</summary>
        public string Nonce { get; init; } = "";
        /// <summary>Gültig bis zu diesem Zeitpunkt.</summary>
        public DateTime GrantedUntil { get; init; }
        public DateTime IssuedAt { get; init; }
    }

    /// <summary>
    /// GrantedUntil is nowUtc plus the challenge's RequestedDays; the signed document is UTF-8
    /// encoded to Base32 with the "1." prefix that VerifyQrGrant strips.
    /// </summary>
    public static string CreateQrGrant(Challenge c, DateTime nowUtc, byte[] privateSeed, string kid)
    {
        var grant = new QrGrant
        {
            LicenseId = c.LicenseId,
            DeviceId = c.DeviceId,
            Nonce = c.Nonce,
            GrantedUntil = CanonicalJson.ToUtcSeconds(nowUtc.AddDays(c.RequestedDays)),
            IssuedAt = CanonicalJson.ToUtcSeconds(nowUtc)
        };
        var doc = SignedDocument.Create(QrDocumentFormat, kid, privateSeed, grant);
        return "1." + Base32.Encode(Encoding.UTF8.GetBytes(doc));
    }

    public static DateTime? VerifyQrGrant(string encoded, Challenge issuedChallenge, LicenseKeyRing keys)
    {
        if (string.IsNullOrWhiteSpace(encoded)) return null;
        var t = encoded.Trim();
        var dot = t.IndexOf('.');
        if (dot >= 0 && t[..dot].Equals("1", StringComparison.OrdinalIgnoreCase))
            t = t[(dot + 1)..];
        if (!Base32.TryDecode(t, out var raw)) return null;
        var vr = SignedDocument.Verify(Encoding.UTF8.GetString(raw), QrDocumentFormat, keys);
        if (!vr.IsValid) return null;
        QrGrant grant;
        try { grant = CanonicalJson.Deserialize<QrGrant>(vr.Payload); }
        catch { return null; }
        // Beyond the signature, the grant must echo the licence, device and nonce of the challenge
        // this till issued, so a grant answering another challenge returns null.
        if (grant.LicenseId != issuedChallenge.LicenseId || grant.DeviceId != issuedChallenge.DeviceId) return null;
        if (!ConstantTimeEqual(grant.Nonce, issuedChallenge.Nonce)) return null;
        return grant.GrantedUntil;
    }

    // ---- Kurzcode-Alternative ---------------------------------------------

    /// <summary>
    /// Antwortcode: 1-Byte-Laufzeit + 10-Byte-Server-Tag, gebunden an Challenge
    /// (Lizenz, Gerät, Fingerprint-Tag, Nonce, Laufzeit) und den Offline-
    /// Verifikationsschlüssel. 4 Blöcke à 5 Zeichen.
    /// </summary>
    public static string CreateShortResponse(Challenge c, int grantedDays, byte[] offlineSecret)
    {
        // Days are clamped to 1..255 so they fit the single leading byte: 300 becomes 255 and 0
        // becomes 1.
        grantedDays = Math.Clamp(grantedDays, 1, 255);
        var tag = ShortResponseTag(c, grantedDays, offlineSecret);
        var raw = new byte[1 + tag.Length];
        raw[0] = (byte)grantedDays;
        tag.CopyTo(raw, 1);
        return Base32.Group(Base32.Encode(raw), 5);
    }

    /// <summary>Laufzeit in Tagen, oder null (falscher Code / falsches Gerät).</summary>
    public static int? VerifyShortResponse(string code, Challenge c, byte[] offlineSecret)
    {
        if (!Base32.TryDecode(code, out var raw) || raw.Length < 1 + ResponseTagBytes) return null;
        int days = raw[0];
        if (days is < 1 or > 255) return null;
        // The day count read from the code goes into the HMAC, so altering the first byte changes
        // the expected tag and the comparison fails; only the 10 bytes after it are compared.
        var expected = ShortResponseTag(c, days, offlineSecret);
        if (!CryptographicOperations.FixedTimeEquals(expected, raw.AsSpan(1, ResponseTagBytes))) return null;
        return days;
    }

    private static byte[] ShortResponseTag(Challenge b, int days, byte[] offlineSecret)
    {
        var ctx = Encoding.UTF8.GetBytes(
            $"GALVOTEC-ANSWER1|{b.LicenseId}|{b.DeviceId}|{b.FpTag}|{b.Nonce}|{days}");
        // HMAC-SHA256 over a context string with a fixed label, truncated to its first 10 bytes.
        return HMACSHA256.HashData(offlineSecret, ctx).AsSpan(0, ResponseTagBytes).ToArray();
    }

    private static bool ConstantTimeEqual(string a, string b)
    {
        // Strings are compared as ASCII bytes; unequal lengths return false before FixedTimeEquals
        // runs.
        var ba = Encoding.ASCII.GetBytes(a);
        var bb = Encoding.ASCII.GetBytes(b);
        return ba.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ba, bb);
    }
}
