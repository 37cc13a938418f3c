using System.Security.Cryptography;
using System.Text;
using Galvotec.Pos.Licensing.Crypto;

namespace Galvotec.Pos.Licensing.Hardware;

/// <summary>
/// Normalize edilmiş, hash'lenmiş bileşen parmak izi; ayrıca <see cref="MachineName" /> /
/// <see cref="OsVersion" /> ve VM ipucu. Her bileşen <see cref="HashComponent" /> ile
/// SHA-256 + Base64Url olarak saklanır.
/// </summary>
public sealed class HardwareFingerprint
{
    private HardwareFingerprint(
        IReadOnlyDictionary<string, string> components,
        VirtualMachineInfo vm,
        string? machineName,
        string? osVersion)
    {
        Components = components;
        Vm = vm;
        MachineName = machineName;
        OsVersion = osVersion;
    }

    /// <summary>
    /// Kalıcı donanım bileşenleri: bileşen adı → hash.
    /// </summary>
    public IReadOnlyDictionary<string, string> Components { get; }

    /// <summary>VM ipucu.</summary>
    public VirtualMachineInfo Vm { get; }

    /// <summary>
    /// Hostun NETBIOS bilgisayar adı (ham).
    /// </summary>
    public string? MachineName { get; }

    /// <summary>
    /// İşletim sistemi sürümü (ham).
    /// </summary>
    public string? OsVersion { get; }

    /// <summary>Eşik varsayılanı (en az 3 eşleşme).</summary>
    public const int DefaultMinMatch = 3;

    /// <summary>
    /// Prefixed into every component hash; changing it makes all previously licensed fingerprints
    /// stop matching.
    /// </summary>
    private const string FingerprintVersion = "GALVOTEC-HW-1";

    /// <summary>
    /// Compared after trim and uppercasing, with ordinal comparison, so entries must stay
    /// uppercase; spaced and unspaced forms are both listed because the check runs before
    /// non-alphanumerics are stripped.
    /// </summary>
    private static readonly string[] PlaceholderTokens =
    [
        "TO BE FILLED BY O.E.M.",
        "TOBEFILLEDBYO.E.M.",
        "DEFAULT STRING",
        "DEFAULTSTRING",
        "SYSTEM SERIAL NUMBER",
        "SYSTEMSERIALNUMBER",
        "SYSTEM PRODUCT NAME",
        "SYSTEMPRODUCTNAME",
        "SYSTEM MANUFACTURER",
        "SYSTEMMANUFACTURER",
        "BASE BOARD SERIAL NUMBER",
        "BASEBOARDSERIALNUMBER",
        "CHASSIS SERIAL NUMBER",
        "CHASSISSERIALNUMBER",
        "OEM",
        "NONE",
        "NOT APPLICABLE",
        "NOTAPPLICABLE",
        "0",
        "N/A"
    ];

    /// <summary>
    /// Host bileşenlerini okur, normalize eder, hash'ler. Boş veya placeholder değerli
    /// bileşenler parmak izinden düşürülür.
    /// </summary>
    public static HardwareFingerprint Compute(IHardwareInfoSource source)
        => Compute(source.Read());

    /// <summary>
    /// Components whose value normalizes to null are left out entirely, so the result may hold
    /// anywhere from zero to six keys.
    /// </summary>
    public static HardwareFingerprint Compute(HardwareInfo info)
    {
        // Ordinal sorting keeps key order independent of culture while the dictionary is built.
        var components = new SortedDictionary<string, string>(StringComparer.Ordinal);

        AddIfPresent(components, ComponentNames.Board, info.BoardSerial);
        // The UUID goes through its own normalizer so GUID spellings differing only in braces or
        // case hash the same.
        AddIfPresent(components, ComponentNames.SystemUuid, NormalizeUuid(info.SystemUuid));
        AddIfPresent(components, ComponentNames.Cpu, info.CpuId);
        AddIfPresent(components, ComponentNames.Disk, info.SystemDiskSerial);
        AddIfPresent(components, ComponentNames.Bios, info.BiosSerial);

        var tpmEk = info.TpmEkPublic;
        // An empty EK array is treated like a missing TPM, so no "tpm" key is written.
        if (tpmEk is { Length: > 0 })
        {
            // TPM EK açık anahtarı: ham baytların SHA-256 hex'i bileşen değeri olarak hash'lenir.
            components[ComponentNames.Tpm] =
                HashComponent(ComponentNames.Tpm, Convert.ToHexString(SHA256.HashData(info.TpmEkPublic)));
        }

        // Copied into a plain ordinal dictionary so callers get a read-only view that does not
        // share the sorted builder.
        return new HardwareFingerprint(
            new Dictionary<string, string>(components, StringComparer.Ordinal),
            info.Vm,
            info.MachineName,
            info.OsVersion);
    }

    private static void AddIfPresent(
        IDictionary<string, string> components,
        string name,
        string? raw)
    {
        var normalized = Normalize(raw);
        if (normalized is null)
        {
            return;
        }

        // A later call with the same name would overwrite, but each name is added once.
        components[name] = HashComponent(name, normalized);
    }

    /// <summary>
    /// "sürüm=name=normalizedValue" metninin UTF-8 baytları üzerinden SHA-256, Base64Url olarak.
    /// </summary>
    public static string HashComponent(string name, string normalizedValue)
    {
        // Name and version are part of the input, so the same raw value under two components
        // yields different hashes.
        var globalBytes = Encoding.UTF8.GetBytes($"{FingerprintVersion}={name}={normalizedValue}");
        return Base64Url.Encode(SHA256.HashData(globalBytes));
    }

    /// <summary>
    /// Uppercase + sadece harf/rakam + placeholder düşürme. Parmak izinden düşürülecek
    /// değerler için <c>null</c> döner.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Invariant uppercasing keeps the result the same across the user's culture settings.
        var upper = raw.Trim().ToUpperInvariant();
        if (PlaceholderTokens.Contains(upper, StringComparer.Ordinal))
        {
            return null;
        }

        var builder = new StringBuilder(upper.Length);
        foreach (var ch in upper)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
        }

        var result = builder.ToString();
        // After stripping, values shorter than three characters are dropped; e.g. "A-1" becomes
        // "A1" and is rejected.
        if (result.Length < 3)
        {
            return null;
        }

        // tek karakterin tekrarından oluşan değer placeholder sayılır
        if (result.All(c => c == result[0]))
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// SMBIOS sistem UUID'si: boş, sıfır ve tamamı-FF UUID'ler reddedilir; geçerli UUID'ler
    /// uppercase "D" biçiminde döner. GUID olarak okunamayan değer <see cref="Normalize" />'a gider.
    /// </summary>
    private static string? NormalizeUuid(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        // Non-GUID text is not rejected; it falls back to the general normalizer.
        if (!Guid.TryParse(trimmed, out var guid))
        {
            return Normalize(raw);
        }

        // Empty and all-ones GUIDs are rejected so machines reporting them do not share one
        // fingerprint value.
        if (guid == Guid.Empty || guid == Guid.AllBitsSet)
        {
            return null;
        }

        if (guid == Guid.Parse("FF000000-0000-0000-0000-000000000000"))
        {
            return null;
        }

        // "D" format with uppercase gives one spelling, e.g. "{abc...}" and "ABC..." hash alike.
        return guid.ToString("D").ToUpperInvariant();
    }
}
