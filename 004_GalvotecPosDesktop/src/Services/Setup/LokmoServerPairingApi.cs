/*
 * Defines the JSON wire records for a two-step device pairing exchange and the static crypto that
 * lets both sides prove they know the same pairing code. A key is derived from the code with
 * PBKDF2, salted with the label plus the server nonce. The client sends a proof over both nonces
 * and the certificate hash, then checks the server's proof, which also binds the issued device id.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Galvotec.Pos.Contracts;

namespace Galvotec.Pos.Desktop.Services.Setup;

// Sunucu eşleme tel sözleşmesi (POST_SERVER §2.4): SYSTEM-PairingProtocol.md §5 ile birebir.
public sealed record PairStartRequest([property: JsonPropertyName("clientNonce")] string ClientNonce);

/// <summary>
/// Supplies the server nonce and certificate hash that DeriveKey and ClientProof need.
/// </summary>
public sealed record PairStartResponse(
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("serverNonce")] string ServerNonce,
    [property: JsonPropertyName("certificateSha256")] string CertificateSha256,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds);

public sealed record PairCompleteRequest(
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("kind")] DeviceKind Kind,
    [property: JsonPropertyName("clientProof")] string ClientProof);

/// <summary>
/// ServerProof is checked with VerifyServerProof, using the DeviceId from this same response.
/// </summary>
public sealed record PairCompleteResponse(
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("deviceSecret")] string DeviceSecret,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("serverProof")] string ServerProof);

/// <summary>Eşleme kriptosu (PairingProtocol §4.1/§4.2). XAML-free, saf statik.</summary>
public static class PairingCrypto
{
    public const string Label = "lokmo-pair-v1";
    public const int Iterations = 100_000;

    /// <summary>
    /// Gives a 32-byte key from 100,000 SHA-256 iterations, so the same code and nonce always yield
    /// the same key.
    /// </summary>
    public static byte[] DeriveKey(string code, string serverNonce) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(Label + serverNonce),
            Iterations, HashAlgorithmName.SHA256, 32);

    public static string ClientProof(byte[] key, string clientNonce, string serverNonce, string certSha256) =>
        Mac(key, $"{Label}|client|{clientNonce}|{serverNonce}|{certSha256}");

    /// <summary>
    /// The D format writes the Guid as hyphenated hex, so both sides MAC identical text.
    /// </summary>
    public static string ServerProof(byte[] key, string clientNonce, string serverNonce, string certSha256, Guid deviceId) =>
        Mac(key, $"{Label}|server|{clientNonce}|{serverNonce}|{certSha256}|{deviceId:D}");

    /// <summary>İstemci sunucuyu Base64 MAC ile doğrular (PairingProtocol §4.3); sabit zamanlı.</summary>
    public static bool VerifyServerProof(byte[] key, string clientNonce, string serverNonce, string certSha256,
        Guid deviceId, string proof)
    {
        if (string.IsNullOrEmpty(proof))
            return false;
        byte[] given;
        // Malformed Base64 yields false instead of an exception.
        try { given = Convert.FromBase64String(proof); } catch (FormatException) { return false; }
        var expected = Convert.FromBase64String(ServerProof(key, clientNonce, serverNonce, certSha256, deviceId));
        // Returns false on a length mismatch, and its timing does not reveal where the bytes first
        // differ.
        return CryptographicOperations.FixedTimeEquals(given, expected);
    }

    /// <summary>
    /// Returns the HMAC-SHA256 of the UTF-8 text, Base64-encoded.
    /// </summary>
    private static string Mac(byte[] key, string text) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)));
}
