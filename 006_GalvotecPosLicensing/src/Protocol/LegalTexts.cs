/*
 * Loads Markdown legal texts that are embedded as assembly resources and serves each one's
 * metadata and body by its code. The first call to Find, Get, Body or Url runs Load once through
 * the lazy cache. Load passes each matching resource to Parse, which normalizes the text, reads
 * the header fields, checks the lifecycle metadata and hashes the body. For an unknown code, Get
 * and Url throw, Find returns null and Body returns an empty string.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Galvotec.Pos.Licensing.Protocol;

/// <summary>
/// Sha256 is the lowercase hex hash of the exact body that Body returns, and Path is appended to
/// the base address by Url.
/// </summary>
public sealed record LegalTextInfo(
    string Code,
    string Title,
    string Version,
    string Sha256,
    string Path);

/// <summary>
/// Gömülü hukuki metin kütüphanesi.
/// Her metin kendi başlık bloğu ile gelir; Sha256 her zaman gömülü
/// gövdeden hesaplanır. Başlık yapısı:
/// <code>
/// ---
/// code: lisans-ve-hizmet-sozlesmesi
/// title: Lisans Ve Hizmet Sözleşmesi (Özet)
/// version: 2026-05-26
/// path: /hukuk/lisans-ve-hizmet-sozlesmesi
/// ---
/// gövde…
/// </code>
/// </summary>
public static class LegalTexts
{
    public const string ServiceAgreement = "lisans-ve-hizmet-sozlesmesi";
    public const string Dpa = "veri-isleme-sozlesmesi";
    public const string KvkkNotice = "kvkk-aydinlatma-metni";
    public const string ExplicitConsent = "acik-riza-metni";
    public const string NoFiscalDeviceWarning = "yazarkasasiz-calisma-uyarisi";

    /// <summary>Kamuya açık hukuki metinlerin taban adresi.</summary>
    public const string SiteBaseUrl = "https://legal-portal.example";

    /// <summary>
    /// Lazy built from a delegate uses its thread-safe default mode, so Load runs once. If Load
    /// throws because of bad metadata, that exception is cached and rethrown by every later lookup.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, (LegalTextInfo Info, string Body)>> Cache =
        new(Load);

    /// <summary>Kayıtlı metni döner; yoksa null.</summary>
    public static LegalTextInfo? Find(string code) =>
        Cache.Value.TryGetValue(code, out var e) ? e.Info : null;

    /// <summary>Kayıtlı metni döner; yoksa istisna.</summary>
    public static LegalTextInfo Get(string code) =>
        Find(code) ?? throw new InvalidOperationException($"Bilinmeyen hukuki metin kodu: {code}");

    /// <summary>Markdown gövde (başlık bloğu olmadan).</summary>
    public static string Body(string code) =>
        Cache.Value.TryGetValue(code, out var e) ? e.Body : string.Empty;

    /// <summary>Kamuya açık metin URL'si: SiteBaseUrl + yol.</summary>
    public static string Url(string code) => SiteBaseUrl + Get(code).Path;

    private static IReadOnlyDictionary<string, (LegalTextInfo, string)> Load()
    {
        var asm = typeof(LegalTexts).Assembly;
        const string prefix = "Galvotec.Pos.Licensing.Legal.";
        const string suffix = ".md";

        var dict = new Dictionary<string, (LegalTextInfo, string)>(StringComparer.Ordinal);
        // A header code overrides the code taken from the file name. If two resources resolve to
        // the same code, the one enumerated later replaces the earlier one.
        foreach (var res in asm.GetManifestResourceNames()
                     .Where(n => n.StartsWith(prefix, StringComparison.Ordinal)
                                 && n.EndsWith(suffix, StringComparison.Ordinal)))
        {
            using var stream = asm.GetManifestResourceStream(res)!;
            // A UTF-8 byte order mark is detected and skipped here. Parse also trims a leading BOM
            // character in case one is still present.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            var raw = reader.ReadToEnd();
            // For "Galvotec.Pos.Licensing.Legal.acik-riza-metni.md" this gives "acik-riza-metni".
            var fallback = res[prefix.Length..^suffix.Length];  // kod başlıkta varsa oradan gelir
            var (info, body) = Parse(raw, fallback);
            dict[info.Code] = (info, body);
        }

        return dict;
    }

    /// <summary>
    /// Bloklu dosyayı ayrıştırır. Sha256 her zaman gövdenin UTF-8 hash'idir;
    /// sürüm yaşam döngüsü alanları doğrulanır.
    /// </summary>
    public static (LegalTextInfo Info, string Body) Parse(string raw, string fallbackCode)
    {
        // Line endings are turned into "\n" first so that the "---\n" delimiter checks and the
        // field split work for CRLF and CR files too.
        var normalized = raw.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        string body;

        if (normalized.StartsWith("---\n", StringComparison.Ordinal))
        {
            // The search starts at 4 so that the opening delimiter cannot count as the closing
            // one. For "---\ncode: x\n---\nHi", close is 11, the fields come from "code: x" and
            // the body is "Hi". A closing "---" with no newline after it is not found.
            var close = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
            if (close > 0)
            {
                foreach (var line in normalized.Substring(4, close - 4).Split('\n'))
                {
                    var colon = line.IndexOf(':');
                    // The line is split at its first colon, so values may contain colons. Lines
                    // with no colon or a leading colon are ignored, and a repeated key keeps its
                    // last value.
                    if (colon > 0)
                        fields[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
                body = normalized[(close + 5)..];
            }
            else body = normalized;  // kapanış ayracı yok — bütün gövde
        }
        else body = normalized;

        // Trailing whitespace is trimmed and exactly one newline is added, so extra blank lines at
        // the end do not change the hash. An empty body becomes "\n".
        var markdown = body.TrimEnd() + "\n";
        // Only a missing key falls back. A present but empty "code:" line gives an empty code.
        var code = fields.GetValueOrDefault("code") ?? fallbackCode;
        ValidateLifecycleMetadata(code, fields);
        var computed = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(markdown)));

        var path  = fields.GetValueOrDefault("path")  ?? $"/hukuk/{code}";

        return (new LegalTextInfo(
            Code:    code,
            Title:   fields.GetValueOrDefault("title") ?? code,
            Version: fields.GetValueOrDefault("version") ?? "",
            Sha256:  computed,
            Path:    path), markdown);
    }

    private static void ValidateLifecycleMetadata(string code, IReadOnlyDictionary<string, string> fields)
    {
        var version = fields.GetValueOrDefault("version") ?? "";
        var pendingVersions = (fields.GetValueOrDefault("pending_versions") ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var sunsetDate = fields.GetValueOrDefault("sunset_date");
        // A pending version equal to the current version does not count. With version "v2", the
        // list "v2, v3" is pending but "v2" alone is not.
        var hasPending = pendingVersions.Any(v => v != version);

        if (hasPending && string.IsNullOrWhiteSpace(sunsetDate))
            throw new InvalidOperationException($"{code}: pending_versions için sunset_date zorunlu.");

        var sunset = sunsetDate is { Length: > 0 } ? sunsetDate.Trim() : null;

        // When there is any pending version, or any non-empty sunset_date, sunset_date must
        // exactly equal version.
        if ((hasPending || sunset is not null)
            && !string.Equals(sunset, version, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{code}: pending/sunset sürümü ({sunset ?? "yok"}) version alanıyla ({version}) aynı olmalı.");
        }
    }
}
