using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvotec.Pos.Server.Kiosk;

/// <summary>Paketteki bir dosya — ad, içerik ve SHA256.</summary>
public sealed record KioskFile(string Name, byte[] Content, string Sha256);

/// <summary>
/// Yayınlanmış self-service arayüzü — dosyaların ADI + SHA256 + paket kimliği.
/// Saf: dosya konumu bilmez.
/// </summary>
public sealed class KioskPackage
{
    public IReadOnlyList<KioskFile> Files { get; }

    /// <summary>
    /// Paket kimliği = dosya adları ve hash'lerinden türeyen SHA256'nın ilk
    /// 16 hex'i. Terminal "yeni sürüm var mı?"yı bununla anlar; herhangi bir
    /// dosya değişince kimlik de değişir.
    /// </summary>
    public string Version { get; }

    private KioskPackage(IReadOnlyList<KioskFile> files, string version)
    {
        Files = files;
        Version = version;
    }

    /// <summary>Dosya adı: ASCII küçük + rakam + nokta/tire/alt çizgi (yol yok).</summary>
    public static bool IsValidName(string name)
    {
        // The name is limited to 64 characters. ".." is rejected, and "/" or "\" never pass the
        // character check, so a name cannot step out into another path.
        if (name.Length is < 1 or > 64) return false;
        if (name.Contains("..", StringComparison.Ordinal)) return false;
        // The first character must be a lowercase letter or digit, so names cannot start with '.',
        // '-' or '_'.
        if (!(char.IsAsciiLetterLower(name[0]) || char.IsAsciiDigit(name[0]))) return false;
        return name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)
            || c is '-' or '.' or '_');
    }

    /// <exception cref="ArgumentException">Boş paket, geçersiz/çift ad.</exception>
    public static KioskPackage Create(IEnumerable<(string Name, byte[] Content)> files)
    {
        // Files are sorted by ordinal name, so the package Version does not depend on input order.
        var list = files
            .Select(f => new KioskFile(f.Name, f.Content,
                Convert.ToHexStringLower(SHA256.HashData(f.Content))))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
        if (list.Count == 0) throw new ArgumentException("Paket boş olamaz.");
        foreach (var f in list)
            if (!IsValidName(f.Name))
                throw new ArgumentException("Geçersiz dosya adı: " + f.Name);
        // Names that differ only in case are rejected, since they would clash on a
        // case-insensitive file system.
        if (list.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != list.Count)
            throw new ArgumentException("Paket içinde çift (büyük/küçük harf dahil) ad var.");

        var sb = new StringBuilder();
        // Lines are written as "name\nhash\n". Since names cannot contain '\n', two different file
        // sets cannot produce the same text.
        foreach (var f in list) sb.Append(f.Name).Append('\n').Append(f.Sha256).Append('\n');
        // Only 16 hex characters, that is 64 bits of the hash, are used as the identifier.
        return new KioskPackage(
            list, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16]);
    }

    /// <summary>Ada göre (büyük/küçük harf duyarlı) aranan dosya.</summary>
    public KioskFile? Find(string name) =>
        Files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Terminalin indirdiği dosyaları doğruladığı manifest: paket kimliği,
    /// sunucu sürümü ve her dosyanın adı, SHA256'sı ve boyutu.
    /// </summary>
    public byte[] ManifestJson(string serverVersion) => JsonSerializer.SerializeToUtf8Bytes(
        new
        {
            paketKimligi = Version,
            sunucuSurumu = serverVersion ?? "",
            dosyalar = Files.Select(f => new { name = f.Name, sha256 = f.Sha256, size = (long)f.Content.Length })
        });
}
