/*
 * Builds and checks signed device proofs for the relay protocol. CreateRequest joins the scheme
 * tag, device id, Unix-seconds timestamp and nonce with newlines through Canonical, then signs
 * that text with HMAC-SHA256 keyed by the UTF-8 bytes of the device secret. Verify rebuilds the
 * same canonical text from the request and compares signatures through HmacSigner, so both sides
 * must produce byte-identical canonical strings.
 */
namespace Galvotec.Pos.Delivery.Security;

/// <summary>Relay protokolü için cihaz kanıt doğrulama.</summary>
public static class DeviceAuth {
    /// <summary>HMAC imza şeması sürümü.</summary>
    public const string Scheme = "GALVOTEC-RELAY-v1";
    /// <summary>İstemci saatine verilen tolerans.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Verify reports the first stage that fails: shape first, then clock, then signature.
    /// </summary>
    public enum Failure {
        None,
        Malformed,
        ClockSkew,
        BadSignature
    }

    /// <summary>
    /// The invariant culture keeps the timestamp digits identical on every machine; any change to
    /// this format breaks all existing signatures.
    /// </summary>
    public static string Canonical(string deviceId, long timestamp, string nonce) =>
        string.Join('\n', Scheme, deviceId, timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce);

    public static RelayTokenRequest CreateRequest(string deviceId, string deviceSecret, DateTimeOffset now, string? nonce = null) {
        // A generated nonce is 16 random bytes in base64url, which is 22 characters and so passes
        // Verify's 16 to 128 length rule.
        nonce ??= HmacSigner.NewSecret(16);
        long ts = now.ToUnixTimeSeconds();
        string sig = HmacSigner.SignHex(System.Text.Encoding.UTF8.GetBytes(deviceSecret), Canonical(deviceId, ts, nonce));
        return new RelayTokenRequest { DeviceId = deviceId, Timestamp = ts, Nonce = nonce, Signature = sig };
    }

    public static Failure Verify(RelayTokenRequest req, string deviceSecret, DateTimeOffset now) {
        if (string.IsNullOrWhiteSpace(req.DeviceId) || string.IsNullOrWhiteSpace(req.Nonce)
            || req.Nonce.Length is < 16 or > 128 || string.IsNullOrWhiteSpace(req.Signature))
            return Failure.Malformed;
        var ts = DateTimeOffset.FromUnixTimeSeconds(req.Timestamp);
        // Duration makes the window symmetric: a timestamp two minutes ahead or behind passes, and
        // two minutes one second fails.
        if ((now - ts).Duration() > ClockTolerance) return Failure.ClockSkew;
        bool ok = HmacSigner.VerifyHex(
            System.Text.Encoding.UTF8.GetBytes(deviceSecret),
            System.Text.Encoding.UTF8.GetBytes(Canonical(req.DeviceId, req.Timestamp, req.Nonce)),
            req.Signature);
        return ok ? Failure.None : Failure.BadSignature;
    }
}
