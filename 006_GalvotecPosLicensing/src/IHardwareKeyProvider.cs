namespace Galvotec.Pos.Licensing;

/// <summary>Hardware key source.</summary>
public interface IHardwareKeyProvider
{
    /// <summary>
    /// Probe takes the license so a provider can check its own hardware against what the license
    /// expects.
    /// </summary>
    string Name { get; }
    HardwareKeyProbe Probe(LicensePayload license);
}

/// <summary>Takılı USB sürücüsünün kimliği — platform taraması üretir.</summary>
public sealed record UsbDriveInfo(
    string RootPath,     // ör. /Volumes/SANDISK (mac), H:\ (win)
    string? SerialNumber, // ham seri
    string? Vid,         // 4 hex (bilinmiyorsa null)
    string? Pid,
    string? Model);

/// <summary>Donanım anahtarı sondası — "anahtar takılı mı ve bu lisansın mı".</summary>
public sealed record HardwareKeyProbe(bool Present, bool Matches, string Detail)
{
    /// <summary>
    /// A missing key is reported as neither present nor matching, which callers can tell apart from
    /// a present key that fails to match.
    /// </summary>
    public static HardwareKeyProbe Missing(string detail) => new(Present: false, Matches: false, detail);
}

/// <summary>
/// USB anahtarı imzalı belgesinin payload'u: anahtarın seri özeti + VID + PID'i lisansa bağlar.
/// </summary>
public sealed record UsbKeyPayload
{
    /// <summary>
    /// Schema defaults to 1 when the document omits it.
    /// </summary>
    public int Schema { get; init; } = 1;
    public Guid LicenseId { get; init; }
    public Guid TenantId { get; init; }
    public string SerialHash { get; init; } = string.Empty;
    public string Vid { get; init; } = string.Empty;
    public string Pid { get; init; } = string.Empty;
    public DateTime IssuedAt { get; init; }
}

/// <summary>
/// USB anahtarı kimliği: belge dosya adı, seri özeti ve VID/PID normalizasyonu.
/// </summary>
public static class UsbKeyIdentity
{
    /// <summary>
    /// The signed document must sit at the root of the drive under exactly this name.
    /// </summary>
    public const string FileName = "GALVOTEC-LISANS.k16";

    /// <summary>SHA-256(UTF8("tr:" + normalize(serial))) — ham seri asla taşınmaz.</summary>
    public static string HashSerial(string serial)
    {
        // Normalizing first makes the hash ignore case, spaces and punctuation. For example, "
        // ab-12 " and "AB12" give the same hash.
        var n = NormalizeSerial(serial);
        return Crypto.Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("tr:" + n)));
    }

    /// <summary>Büyük harf + sadece alfanumerik.</summary>
    public static string NormalizeSerial(string serial)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in serial.Trim().ToUpperInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    public static string NormalizeHex4(string? value)
    {
        // Short values are left-padded, so "781" becomes "0781". Values longer than four
        // characters become empty, and so does null, which pads to "0000" and is then kept. Hex
        // digits are not checked.
        var n = (value ?? string.Empty).Trim().ToUpperInvariant().PadLeft(4, '0');
        return n.Length == 4 ? n : string.Empty;
    }
}
