/*
 * Signs and checks webhook bodies. Create returns the Unix-seconds timestamp and a lowercase hex
 * HMAC-SHA256 over that timestamp, a dot and the raw body bytes, to be sent in the two headers.
 * Verify rejects a missing, non-integer or out-of-window timestamp before it computes any
 * signature.
 */
using System.Globalization;
using System.Text;

namespace Galvotec.Pos.Delivery.Security;

/// <summary>Webhook imzası: <c>timestamp.gövde</c> üzerinde HMAC-SHA256, küçük-harf hex.</summary>
public static class Kod16WebhookSignature {
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(5);
    public const string TimestampHeader = "X-Galvotec-Timestamp";
    public const string SignatureHeader = "X-Galvotec-Signature";

    public static (string Timestamp, string Signature) Create(byte[] secret, byte[] body, DateTimeOffset now) {
        string ts = now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return (ts, HmacSigner.SignHex(secret, Payload(ts, body)));
    }

    /// <summary>Zaman damgası tolerans içindeyse ve imza doğruysa <c>true</c> (tolerans <b>opsiyonel</b>).</summary>
    public static bool Verify(byte[] secret, byte[] body, string? timestamp, string? signature, DateTimeOffset now, TimeSpan? tolerance = null) {
        if (string.IsNullOrWhiteSpace(timestamp) || string.IsNullOrWhiteSpace(signature)) return false;
        if (!long.TryParse(timestamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out long unix)) return false;
        DateTimeOffset sent = DateTimeOffset.FromUnixTimeSeconds(unix);
        TimeSpan delta = now - sent;
        // Without an argument the window is five minutes in either direction; a caller-supplied
        // tolerance replaces it.
        if (delta.Duration() > (tolerance ?? DefaultTolerance)) return false;
        // The timestamp header text is signed exactly as received, so "0123" and "123" pass the
        // clock check equally but produce different signatures.
        return HmacSigner.VerifyHex(secret, Payload(timestamp, body), signature);
    }

    private static byte[] Payload(string ts, byte[] body) {
        byte[] prefix = Encoding.UTF8.GetBytes(ts + ".");
        var b = new byte[prefix.Length + body.Length];
        Buffer.BlockCopy(prefix, 0, b, 0, prefix.Length);
        Buffer.BlockCopy(body, 0, b, prefix.Length, body.Length);
        return b;
    }
}
