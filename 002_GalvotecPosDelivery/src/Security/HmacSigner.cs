/*
 * Holds the HMAC-SHA256, SHA-256 and base64url helpers that the relay, webhook and JWT code build
 * on. Signatures are emitted as lowercase hex. Verification parses hex back to bytes and compares
 * them in fixed time instead of comparing strings.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Delivery.Security;

/// <summary>HMAC-SHA256 imza ve yardımcıları.</summary>
public static class HmacSigner {
    /// <summary>Ham HMAC-SHA256 imzası.</summary>
    public static byte[] Sign(byte[] key, byte[] message) {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(message);
    }

    /// <summary>UTF-8 mesajın küçük-harf hex HMAC imzası.</summary>
    public static string SignHex(byte[] key, string message) =>
        Convert.ToHexString(Sign(key, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();

    /// <summary>Ham bayt mesajın küçük-harf hex HMAC imzası.</summary>
    public static string SignHex(byte[] key, byte[] message) =>
        Convert.ToHexString(Sign(key, message)).ToLowerInvariant();

    /// <summary>HEX imzayı sabit zamanda doğrular.</summary>
    public static bool VerifyHex(byte[] key, byte[] message, string? signatureHex) {
        if (string.IsNullOrWhiteSpace(signatureHex)) return false;
        byte[] actual;
        // Trims, then parses. Odd length or non-hex characters give a FormatException and so
        // false; parsing ignores case, so uppercase hex also verifies.
        try { actual = Convert.FromHexString(signatureHex.Trim()); } catch (FormatException) { return false; }
        // FixedTimeEquals returns false when the lengths differ, so a truncated signature fails
        // here.
        return CryptographicOperations.FixedTimeEquals(Sign(key, message), actual);
    }

    /// <summary>Dizgeleri SHA-256'dan geçirip sabit zamanda kıyaslar.</summary>
    public static bool FixedTimeEquals(string? a, string? b) {
        if (a is null || b is null) return false;
        // Hashing both strings first gives two 32-byte inputs, so the comparison time does not
        // depend on the strings' lengths.
        byte[] ha = SHA256.HashData(Encoding.UTF8.GetBytes(a));
        byte[] hb = SHA256.HashData(Encoding.UTF8.GetBytes(b));
        return CryptographicOperations.FixedTimeEquals(ha, hb);
    }

    /// <summary>SHA-256 hex (küçük harf).</summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>Rastgele sır (URL-güvenli Base64).</summary>
    public static string NewSecret(int bytes = 32) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// Produces unpadded URL-safe text. For example, "ab+/Zw==" becomes "ab-_Zw".
    /// </summary>
    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string value) {
        string s = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Base64Url strips: a length of 6 has remainder 2 and gains
        // "==". A remainder of 1 is left as it is, and Convert then throws FormatException.
        switch (s.Length % 4) {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
