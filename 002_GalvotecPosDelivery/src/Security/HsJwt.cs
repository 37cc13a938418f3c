/*
 * Issues and checks compact JWTs signed with HMAC. Create serializes a header holding typ and alg,
 * plus the claims dictionary, to JSON, base64url-encodes each part and signs "header.payload".
 * TryValidate checks, in order, the three-part shape, that the header alg equals the caller's
 * expected algorithm, the signature, then exp, nbf and the required string claims. The first
 * failure sets error and returns false. The key and algorithm used for checking always come from
 * the caller, never from the token itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvotec.Pos.Delivery.Security;

/// <summary>HMAC imzalı JWT (HS256/HS512).</summary>
public static class HsJwt {
    /// <summary>Varsayılan saat kayması payı (30 sn).</summary>
    public static readonly TimeSpan DefaultClockSkew = TimeSpan.FromSeconds(30);
    /// <summary>Saat kayması payının üst sınırı.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(60);

    public enum Algorithm { HS256, HS512 }
    
    /// <summary>
    /// HS512 is the default. For TryValidate to accept them, exp and nbf must be given as integral
    /// Unix seconds.
    /// </summary>
    public static string Create(byte[] secret, IDictionary<string, object> claims, Algorithm alg = Algorithm.HS512) {
        string header = HmacSigner.Base64Url(JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, string> { ["typ"] = "JWT", ["alg"] = alg.ToString() }));
        string payload = HmacSigner.Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        string input = header + '.' + payload;
        return input + '.' + HmacSigner.Base64Url(Sign(secret, input, alg));
    }
    
    /// <summary>
    /// Shortcut that demands an exp claim and allows the 30-second default skew.
    /// </summary>
    public static bool TryValidate(
        string token,
        byte[] secret,
        Algorithm expectedAlg,
        DateTimeOffset now,
        IReadOnlyDictionary<string, string>? requiredClaims,
        out string? error)
        => TryValidate(token, secret, expectedAlg, now, requiredClaims, requireExp: true, DefaultClockSkew, out error);

    /// <summary>
    /// <paramref name="requireExp"/> true ise exp talebi olmayan jeton reddedilir. exp ve nbf
    /// <paramref name="clockSkew"/> payıyla denetlenir; pay 0 ile <see cref="MaxClockSkew"/> arasına kırpılır.
    /// </summary>
    public static bool TryValidate(
        string token,
        byte[] secret,
        Algorithm expectedAlg,
        DateTimeOffset now,
        IReadOnlyDictionary<string, string>? requiredClaims,
        bool requireExp,
        TimeSpan clockSkew,
        out string? error) {
        error = null;
        // Clamps the skew: minus 5 seconds becomes 0, and 90 seconds becomes 60.
        TimeSpan skew = clockSkew < TimeSpan.Zero
            ? TimeSpan.Zero
            : (clockSkew > MaxClockSkew ? MaxClockSkew : clockSkew);
        if (string.IsNullOrWhiteSpace(token)) { error = "Jeton yok."; return false; }
        // "a.b" yields 2 parts and "a.b.c.d" yields 4; both are rejected.
        string[] parts = token.Split('.');
        if (parts.Length != 3) { error = "Jeton biçimi hatalı."; return false; }
        try {
            using var headerDoc = JsonDocument.Parse(HmacSigner.FromBase64Url(parts[0]));
            // Compares against the enum name with exact case, so a header saying "hs256" is
            // rejected.
            if (!headerDoc.RootElement.TryGetProperty("alg", out JsonElement algText) || algText.GetString() != expectedAlg.ToString()) {
                error = "Beklenmeyen algoritma."; return false;
            }
            // The signature is checked before the payload is parsed, so claims are read only from
            // a correctly signed token.
            byte[] expected = Sign(secret, parts[0] + "." + parts[1], expectedAlg);
            byte[] actual = HmacSigner.FromBase64Url(parts[2]);
            // A length mismatch, such as a 32-byte HS256 signature checked as HS512, also returns
            // false here.
            if (!CryptographicOperations.FixedTimeEquals(expected, actual)) {
                error = "İmza geçersiz."; return false;
            }
            using var payloadDoc = JsonDocument.Parse(HmacSigner.FromBase64Url(parts[1]));
            var root = payloadDoc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { error = "Jeton yükü geçersiz."; return false; }
            if (root.TryGetProperty("exp", out JsonElement expElement)) {
                if (expElement.ValueKind != JsonValueKind.Number || !expElement.TryGetInt64(out long exp)) {
                    error = "Jetonun exp talebi geçersiz."; return false;
                }
                // With a 30-second skew, an exp 20 seconds in the past is still accepted and one
                // 31 seconds past is rejected. An exp value outside the DateTimeOffset range
                // throws ArgumentOutOfRangeException, which the catch below turns into a decode
                // error.
                if (DateTimeOffset.FromUnixTimeSeconds(exp) < now - skew) {
                    error = "Jetonun süresi dolmuş."; return false;
                }
            } else if (requireExp) {
                error = "Jetonda exp talebi yok."; return false;
            }
            // A numeric nbf that is not an Int64, such as 1.5, is skipped. A non-number nbf makes
            // TryGetInt64 throw InvalidOperationException, which is reported as a decode error.
            if (root.TryGetProperty("nbf", out JsonElement nbfEl) && nbfEl.TryGetInt64(out long nbf)) {
                if (DateTimeOffset.FromUnixTimeSeconds(nbf) > now + skew) { error = "Jeton henüz geçerli değil."; return false; }
            }
            if (requiredClaims is not null) {
                // Each required claim must be a JSON string with exactly the given value, so the
                // number 1 does not satisfy a required "1".
                foreach ((string name, string value) in requiredClaims) {
                    if (!root.TryGetProperty(name, out JsonElement claim)
                        || claim.ValueKind != JsonValueKind.String
                        || claim.GetString() != value) {
                        error = "Gerekli talep eksik: " + name + "."; return false;
                    }
                }
            }
            return true;
        } catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException or InvalidOperationException) {
            error = "Jeton çözülemedi."; return false;
        }
    }
    
    /// <summary>
    /// ASCII is enough because the signing input is base64url text joined by a dot.
    /// </summary>
    private static byte[] Sign(byte[] secret, string input, Algorithm alg) {
        byte[] bytes = Encoding.ASCII.GetBytes(input);
        return alg switch {
            Algorithm.HS256 => HMACSHA256.HashData(secret, bytes),
            Algorithm.HS512 => HMACSHA512.HashData(secret, bytes),
            _ => throw new ArgumentOutOfRangeException(nameof(alg))
        };
    }
}
