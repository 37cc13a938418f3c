/*
 * Turns a signed update manifest string into a VerifiedManifest, or throws UpdateRejectedException
 * carrying a reason code. Verify checks the size, parses the outer envelope, looks up the key by
 * keyId, and decodes the payload and signature from URL-safe Base64. It then checks the Ed25519
 * signature over the decoded payload bytes, and only after that deserializes those same bytes as
 * the payload. ValidatePayload applies the product, component, channel, version, expiry, rollback
 * and package rules, handing file lists to ValidateFiles. The first check that fails decides the
 * reason code.
 */
using System.Text;
using System.Text.Json;

namespace Galvotec.Update;

public static class ManifestVerifier
{
    public const int MaxManifestBytes = 8 * 1024 * 1024; // zarf üstündeki bütün denetimlerden ÖNCE

    /// <summary>
    /// Tam akış: biçim kapısı → kimlik kapısı → imza → payload ayrıştırma →
    /// ürün/bileşen/kanal/süre/sürüm/güvenli yol denetimleri.
    /// </summary>
    /// <param name="options">Kimin için doğrulandığı (ör. mevcut kurulu
    /// sürüm) ve hangi denetimlerin uygulanacağı.</param>
    public static VerifiedManifest Verify(string manifestJson, UpdateKeyRing ring, ManifestVerifyOptions? options = null)
    {
        // With no options given, expiry is checked against UtcNow taken when the options object is
        // built, and RequireNewer stays off.
        options ??= new ManifestVerifyOptions();
        // The limit counts UTF-8 bytes, not characters: 3,000,000 three-byte characters are
        // 9,000,000 bytes, which is over 8,388,608, so such a string is rejected.
        if (string.IsNullOrWhiteSpace(manifestJson) || Encoding.UTF8.GetByteCount(manifestJson) > MaxManifestBytes)
            throw new UpdateRejectedException("bad_format", "Manifest boş ya da çok büyük.");

        UpdateManifest? env;
        try { env = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, UpdateFormat.Json); }
        catch (JsonException) { env = null; }
        // Malformed JSON and an envelope with a missing field both end in bad_format, and Format
        // must match the constant exactly.
        if (env is null || env.Format != UpdateFormat.Format || string.IsNullOrEmpty(env.KeyId)
            || string.IsNullOrEmpty(env.Payload) || string.IsNullOrEmpty(env.Signature))
            throw new UpdateRejectedException("bad_format", "Bilinmeyen manifest biçimi (beklenen " + UpdateFormat.Format + ").");

        // An unknown key id is rejected before any decoding or signature work is done.
        var pub = ring.Find(env.KeyId) ?? throw new UpdateRejectedException("unknown_key", "Bilinmeyen imza anahtarı: " + env.KeyId + ".");

        byte[] payloadBytes, sig;
        // A FormatException from either decode becomes bad_format. The decoded payload bytes are
        // kept, because the signature covers exactly these bytes.
        try { payloadBytes = B64Url.Decode(env.Payload); sig = B64Url.Decode(env.Signature); }
        catch (FormatException) { throw new UpdateRejectedException("bad_format", "Manifest kodlaması bozuk."); }

        // UpdateEd25519.Verify also returns false for a key or signature of the wrong length, so
        // those cases are reported as bad_signature too.
        if (!UpdateEd25519.Verify(pub, payloadBytes, sig))
            throw new UpdateRejectedException("bad_signature", "Manifest Ed25519 imzası GEÇERSİZ (tehdit E1: sahte güncelleme).");

        // İmzayı doğruladık; ŞİMDİ ve YALNIZ BURADA payload'a serileştirme
        // serbest kalıyor.
        UpdatePayload? p;
        // The payload is parsed from the verified bytes, not from a second decode, so the typed
        // object comes from the signed content. A payload of JSON null gives null and is rejected
        // below.
        try { p = JsonSerializer.Deserialize<UpdatePayload>(payloadBytes, UpdateFormat.Json); }
        catch (JsonException) { p = null; }
        if (p is null) throw new UpdateRejectedException("bad_format", "Payload okunamadı.");

        ValidatePayload(p, options);
        return new VerifiedManifest(env, p, payloadBytes, manifestJson);
    }

    /// <summary>Payload düzeyindeki tüm denetimler.</summary>
    public static void ValidatePayload(UpdatePayload p, ManifestVerifyOptions o)
    {
        if (p.Product != UpdateFormat.Product)
            throw new UpdateRejectedException("wrong_product", "Başka ürünün manifesti: " + p.Product);
        if (!UpdateFormat.IsKnownComponent(p.Component))
            throw new UpdateRejectedException("wrong_component", "Bilinmeyen bileşen: " + p.Component);
        if (o.Component != null && p.Component != o.Component)
            throw new UpdateRejectedException("wrong_component", "Bileşen uyuşmuyor: manifest " + p.Component + ", beklenen " + o.Component);
        if (!UpdateFormat.Channels.Contains(p.Channel))
            throw new UpdateRejectedException("wrong_channel", "Bilinmeyen kanal: " + p.Channel);
        // Any device accepts a stable release, but only a beta device accepts a beta release; a
        // device on 'kararli' receiving channel 'beta' is rejected.
        if (o.DeviceChannel != null && !UpdateFormat.ChannelAccepts(o.DeviceChannel, p.Channel))
            throw new UpdateRejectedException("wrong_channel", "Kanal uyuşmuyor: manifest " + p.Channel + ", cihaz " + o.DeviceChannel);

        // A well-formed version that compares below 0.0.1 is rejected as well.
        if (!UpdateVersion.IsValid(p.Version) || UpdateVersion.Compare(p.Version, "0.0.1") < 0)
            throw new UpdateRejectedException("bad_format", "Geçersiz sürüm.");

        // This runs even when CheckExpiry is false, so a payload missing both timestamps (both
        // default, hence equal) is always rejected. An expiry equal to Now counts as expired.
        if (p.ExpiresAt <= p.ReleasedAt)
            throw new UpdateRejectedException("bad_format", "Bitiş tarihi yayın tarihinden önce.");
        if (o.CheckExpiry && p.ExpiresAt <= o.Now)
            throw new UpdateRejectedException("expired", $"Manifestin süresi dolmuş ({p.ExpiresAt:u}): dondurma saldırısı olabilir.");

        // Optional minimum-version fields may be null, but must be well-formed when present; they
        // are not compared with anything here.
        foreach (var v in new[] { p.MinimumVersion, p.MinClientVersion, p.MinServerVersion })
            if (v != null && !UpdateVersion.IsValid(v))
                throw new UpdateRejectedException("bad_format", "Geçersiz sürüm alanı: " + v);

        // GERİ ALMA: manifest eski sürüm getirdiyse SESSİZCE eskiye düşmek
        // YASAK — tehdit B3.
        if (o.LastSeenVersion != null && UpdateVersion.Compare(p.Version, o.LastSeenVersion) < 0)
            throw new UpdateRejectedException("rollback_attack", $"Manifest sürümü ({p.Version}) daha önce görülen sürümden ({o.LastSeenVersion}) eski: geri alma saldırısı olabilir.");

        // Mevcut sürümden yeni olmayan manifest reddedilir.
        if (o.RequireNewer && o.CurrentVersion != null && UpdateVersion.Compare(p.Version, o.CurrentVersion) <= 0)
            throw new UpdateRejectedException("not_newer", $"Sürüm ({p.Version}) kurulu sürümden ({o.CurrentVersion}) yeni değil.");

        // Package can still be null after deserialization when the JSON omits it, despite its
        // non-nullable type.
        var pkg = p.Package ?? throw new UpdateRejectedException("bad_package", "package yok.");
        // The package name must be a single safe file name, not a path.
        if (!SafePath.IsSafeFileName(pkg.FileName)) throw new UpdateRejectedException("bad_package", "Paket dosya adı geçersiz.");
        if (pkg.Size <= 0) throw new UpdateRejectedException("bad_package", "Paket boyutu geçersiz.");
        if (!Hex.IsSha256(pkg.Sha256)) throw new UpdateRejectedException("bad_package", "Paket SHA-256 geçersiz.");

        // Kind is compared exactly, so a differently cased value such as 'Files' falls to the
        // default rejection.
        switch (pkg.Kind)
        {
            case UpdateFormat.KindFiles:
                ValidateFiles(p.Files);
                break;
            case UpdateFormat.KindBundle:
                if (!UpdateFormat.IsKnownBundleFileName(pkg.FileName))
                    throw new UpdateRejectedException("bad_package", $"Bundle dosya adı tanınmıyor ({pkg.FileName}); beklenen: {string.Join(", ", UpdateFormat.BundleFileNames)}.");
                // A missing url is accepted. When present, it must be an absolute https URL whose
                // host exactly matches an AllowedHosts entry, ignoring case, so subdomains of
                // those hosts fail.
                if (pkg.Url is not null)
                {
                    if (!Uri.TryCreate(pkg.Url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
                        || !UpdateFormat.AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase))
                        throw new UpdateRejectedException("bad_package", "Paket adresi izinli değil (https + " + string.Join(", ", UpdateFormat.AllowedHosts) + "): " + pkg.Url);
                }
                break;
            default:
                throw new UpdateRejectedException("bad_package", "Desteklenmeyen paket türü: " + pkg.Kind);
        }

        // Deltas are optional, but any delta at all makes a bundle package invalid.
        foreach (var d in p.Deltas ?? Array.Empty<UpdateDeltaInfo>())
        {
            if (pkg.Kind != UpdateFormat.KindFiles)
                throw new UpdateRejectedException("bad_package", "Fark paketi yalnız 'files' türünde.");
            // The base version must compare strictly lower than the payload version; a base equal
            // to the payload version is rejected.
            if (!UpdateVersion.IsValid(d.BaseVersion) || UpdateVersion.Compare(d.BaseVersion, p.Version) >= 0)
                throw new UpdateRejectedException("bad_package", "Fark paketi taban sürümü geçersiz: " + d.BaseVersion);
            // Delta fields follow the same rules as the package itself; FileCount is not checked.
            if (!SafePath.IsSafeFileName(d.FileName) || d.Size <= 0 || !Hex.IsSha256(d.Sha256))
                throw new UpdateRejectedException("bad_package", "Fark paketi alanları geçersiz.");
        }
    }

    private static void ValidateFiles(IReadOnlyList<UpdateFileEntry>? files)
    {
        // An absent or empty list is rejected, and so is one with more than MaxFiles (20000)
        // entries.
        if (files is null || files.Count == 0) throw new UpdateRejectedException("bad_files", "Dosya listesi yok.");
        if (files.Count > UpdateFormat.MaxFiles) throw new UpdateRejectedException("bad_files", "Dosya listesi çok uzun.");
        // Paths are compared ignoring case, so 'App.dll' and 'app.dll' count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // The path must be relative, use '/' separators, and have a safe file name in every
            // segment.
            if (!SafePath.IsSafeRelative(f.Path)) throw new UpdateRejectedException("bad_files", "Güvensiz dosya yolu: " + f.Path);
            // Zero-byte files are allowed here, unlike the package size, which must be positive.
            if (f.Size < 0 || !Hex.IsSha256(f.Sha256)) throw new UpdateRejectedException("bad_files", "Dosya kaydı geçersiz: " + f.Path);
            if (!seen.Add(f.Path)) throw new UpdateRejectedException("bad_files", "Yinelenen dosya: " + f.Path);
        }
    }
}
