/*
 * Builds the pairing QR text and runs a code-based handshake. DeriveKey turns the pairing code and
 * server nonce into a 32-byte key. ClientProof and ServerProof are HMACs under that key over both
 * nonces and the certificate string. VerifyClientProof recomputes the client proof and compares it
 * in fixed time. SecurityCode separately turns the six-digit code and certificate hash into a
 * short check code. The records carry the pair-completion request and response.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
 
namespace Galvotec.Pos.Contracts.Pairing;
 
/// <summary>Kasanın ekranda gösterdiği QR: "lokmo-pair:v1?u=&lt;url&gt;[,&lt;url&gt;...]&amp;c=&lt;kod&gt;&amp;f=&lt;sha256(sertifika)&gt;".
/// İsteğe bağlı olarak &amp;k= ile istemci türü, &amp;s= ile atanacak istasyon eklenir.</summary>
public static class PairingProtocol
{
    /// <summary>
    /// Used as the PBKDF2 salt prefix and as the first field of every MAC message, so changing it
    /// changes all keys and proofs.
    /// </summary>
    public const string Label = "lokmo-pair-v1";
 
    /// <summary>PBKDF2-HMAC-SHA256 yineleme sayısı.</summary>
    public const int Iterations = 100_000;
 
    public const string QrScheme = "lokmo-pair:v1";
    public const int SecurityCodeLength = 8;
 
    /// <summary>İstemci türünün QR'daki kısaltması.</summary>
    public static string QrKind(DeviceKind kind) => kind switch
    {
        DeviceKind.WaiterHandheld => "garson",
        DeviceKind.KitchenDisplay => "kds",
        _ => "kasa",   // Desktop ve tanınmayan ⇒ POS
    };
 
    /// <param name="station">Eşlendiğinde atanacak masa/bölge; boş değilse &amp;s= ile QR'a eklenir.</param>
    public static string BuildQr(IEnumerable<string> serverUrls, string code, string certificateSha256,
        DeviceKind? kind, string? station)
    {
        var sb = new StringBuilder(QrScheme);
        // URL ayracı virgül; her URL ayrıca kaçışlanır.
        sb.Append("?u=").Append(string.Join(",", serverUrls.Select(Uri.EscapeDataString)));
        // The code is appended without escaping, unlike the URLs and the station.
        sb.Append("&c=").Append(code);
        if (!string.IsNullOrEmpty(certificateSha256))
            sb.Append("&f=").Append(certificateSha256);
        if (kind is { } k)
            sb.Append("&k=").Append(QrKind(k));
        // A whitespace-only station is left out, and a kept station is trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(station))
            sb.Append("&s=").Append(Uri.EscapeDataString(station.Trim()));
        return sb.ToString();
    }
 
    /// <summary>Anahtar sunucu nonce'una bağlı.</summary>
    public static byte[] DeriveKey(string code, string serverNonce) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code),
            Encoding.UTF8.GetBytes(Label + "|" + serverNonce), Iterations, HashAlgorithmName.SHA256, 32);
 
    public static string ClientProof(byte[] key, string clientNonce, string serverNonce, string cert) =>
        Mac(key, $"{Label}|client|{clientNonce}|{serverNonce}|{cert}");
 
    /// <summary>
    /// The "server" role word and the appended device id, formatted with hyphens ("D"), keep this
    /// message different from the client proof message.
    /// </summary>
    public static string ServerProof(byte[] key, string clientNonce, string serverNonce, string cert, Guid deviceId) =>
        Mac(key, $"{Label}|server|{clientNonce}|{serverNonce}|{cert}|{deviceId:D}");
 
    /// <summary>İstemci kanıtını beklenen değerle sabit zamanlı karşılaştırarak doğrular.</summary>
    public static bool VerifyClientProof(byte[] key, string clientNonce, string serverNonce, string cert, string proof)
    {
        if (string.IsNullOrEmpty(proof))
            return false;
 
        byte[] actual;
        // An empty or non-Base64 proof yields false instead of throwing.
        try { actual = Convert.FromBase64String(proof); }
        catch (FormatException) { return false; }
 
        byte[] expected = Convert.FromBase64String(ClientProof(key, clientNonce, serverNonce, cert));
        // If the decoded proof has a different byte length, this returns false.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
 
    private static string Mac(byte[] key, string message) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message)));
 
    /// <summary>Altı haneli kodu sertifika parmak izine bağlar: kod HMAC anahtarı, parmak izi mesajdır.
    /// Sonuç "XXXX XXXX" biçiminde sekiz onaltılık hanedir; girdi geçersizse null.</summary>
    public static string? SecurityCode(string? pairingCode, string? certificateSha256)
    {
        // Non-digits are dropped, so "123 456" becomes "123456".
        string digits = new((pairingCode ?? "").Where(char.IsAsciiDigit).ToArray());
        // Separators are dropped, so a colon-separated fingerprint still yields 64 hex characters.
        string hex = new((certificateSha256 ?? "").Where(Uri.IsHexDigit).ToArray());
        if (digits.Length != 6 || hex.Length != 64)
            return null;
        // The message is the raw 32-byte certificate hash, not its hex text.
        byte[] mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(digits), Convert.FromHexString(hex));
        string six = Convert.ToHexString(mac, 0, 4)[..4]; // 16 bit ⇒ 4 hane
        // Uses the first four MAC bytes as eight uppercase hex characters, split four and four
        // around a space.
        return $"{six} {Convert.ToHexString(mac, 0, 4)[4..]}";
    }
}
 
public sealed record PairCompleteRequest
{
    /// <summary>
    /// Starts the strings empty and the kind as Desktop, so properties missing from the input are
    /// still non-null.
    /// </summary>
    public PairCompleteRequest()
    {
        Kind = DeviceKind.Desktop;
        PairingId = string.Empty;
        DeviceName = string.Empty;
        ClientProof = string.Empty;
    }
 
    [Required, StringLength(64, MinimumLength = 8)] public string PairingId { get; init; }
    [Required, StringLength(80, MinimumLength = 1)] public string DeviceName { get; init; }
    /// <summary>
    /// Validation rejects numeric values that are not defined members of DeviceKind.
    /// </summary>
    [EnumDataType(typeof(DeviceKind))] public DeviceKind Kind { get; init; }
    [Required, StringLength(128, MinimumLength = 16)] public string ClientProof { get; init; }
}
 
/// <summary>
/// Kind and Station default to null and may be omitted.
/// </summary>
public sealed record PairCompleteResponse(Guid DeviceId, string DeviceSecret, string DeviceName, string ServerProof,
                                        DeviceKind? Kind = null, string? Station = null);
