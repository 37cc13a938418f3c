/*
 * Client side of the local server's update endpoints: it asks the server for an offer for one
 * component, writes the offered manifest into a per-version staged folder, then downloads either
 * the delta matching the installed version or the full package into the same folder. Files are
 * checked by size and SHA-256 only; the manifest is written as received and left for the caller to
 * verify. FromClientDefaults builds an instance from the install-time defaults file, using
 * PinnedHandler so that HTTPS connections are accepted by certificate fingerprint. ReportAsync
 * posts an apply result back to the same server.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Galvotec.Update;

/// <summary>
/// `api/v1/updates/offer` yanıtı; eksik alanlar null olabilir.
/// </summary>

public sealed record LanOffer(
    bool Available,
    string? Component,
    string? Version,
    string? Label,
    bool Mandatory,
    string? Manifest,
    LanPackage? Package,
    IReadOnlyList<LanDelta>? Deltas,
    string? Message);

/// <summary>LanOffer'ın paket nesnesi (dosya adı, boyut, sha256, isteğe bağlı url).</summary>
public sealed record LanPackage(string FileName, long Size, string Sha256, string? Url);

/// <summary>LanOffer'ın bir delta kaydı (bu base sürümü için).</summary>
public sealed record LanDelta(string BaseVersion, string FileName, long Size, string Sha256, string? Url);

/// <summary>
/// Yerel sunucunun `api/v1/updates` uç noktalarının istemci tarafı — teklif edilen
/// paketi indirip hazırlar, kurulum sonucunu bildirir.
/// </summary>

public sealed class LanUpdateSource : IClientUpdateSource
{
    private readonly UpdatePaths _paths;
    private readonly IUpdateLog _log;
    private readonly HttpClient _http;

    public LanUpdateSource(UpdatePaths paths, IUpdateLog log, Uri serverUrl, HttpMessageHandler handler)
    {
        _paths = paths;
        _log = log;
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(serverUrl.GetLeftPart(UriPartial.Authority) + "/"),
            Timeout = TimeSpan.FromMinutes(10),
        };
    }

    /// <summary>
    /// Kurulumda yazılan `desktop-defaults.json` dosyasından sunucu adresini ve sertifika
    /// parmak izini okur; dosya yoksa ya da adres geçersizse null döner.
    /// </summary>
    public static LanUpdateSource? FromClientDefaults(UpdatePaths paths, IUpdateLog log)
    {
        try
        {
            // A missing file, a missing "serverUrl" or one that is not an absolute URI all give
            // null without a warning; a missing pin is passed on as null.
            if (!File.Exists(paths.ClientDefaultsFile)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(paths.ClientDefaultsFile));
            var url = document.RootElement.TryGetProperty("serverUrl", out var u) ? u.GetString() : null;
            var pin = document.RootElement.TryGetProperty("certificateSha256", out var p) ? p.GetString() : null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var server)) return null;
            return new LanUpdateSource(paths, log, server, PinnedHandler(server, pin));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            log.Warn("desktop-defaults.json okunamadı: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// For HTTPS, the certificate is accepted only when the SHA-256 of its raw bytes matches the
    /// pin, with no other chain check; for plain HTTP the handler is returned unchanged.
    /// </summary>
    public static HttpMessageHandler PinnedHandler(Uri server, string? pinSha256)
    {
        var handler = new SocketsHttpHandler();
        if (server.Scheme == Uri.UriSchemeHttps)
        {
            // Non-hex characters are dropped and the result lowercased, so "AB:CD:…" becomes
            // "abcd…"; a null pin, or one that is not 64 hex digits after this, makes the callback
            // reject every certificate.
            var pin = pinSha256 is null ? null
                : new string(pinSha256.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
            handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && pin is { Length: 64 }
                    && Hex.Of(System.Security.Cryptography.SHA256.HashData(cert.GetRawCertData())) == pin,
            };
        }
        return handler;
    }

    public async Task<StagedCandidate?> FetchAsync(string component, string? installedVersion, CancellationToken ct)
    {
        var offer = await _http.GetFromJsonAsync<LanOffer>($"api/v1/updates/offer?component={component}&current={installedVersion}",
            UpdateFormat.Json, ct);
        // An offer missing any of these fields is treated as "no update", and nothing is written
        // to disk.
        if (offer is null || !offer.Available || offer.Manifest is null || offer.Package is null || offer.Version is null)
            return null;
        var dir = _paths.StagedDirectory(component, offer.Version);
        Directory.CreateDirectory(dir);
        var manifestFile = Path.Combine(dir, "manifest.json");
        // The manifest is saved before any download, so a failed download still leaves it in the
        // folder.
        await File.WriteAllTextAsync(manifestFile, offer.Manifest, ct);
        // bu base için delta varsa onu indir.
        var delta = installedVersion is null ? null
            : offer.Deltas?.FirstOrDefault(d =>
                UpdateVersion.Compare(d.BaseVersion, installedVersion) == 0);
        // A delta whose file name fails the safety check is ignored rather than rejected, and the
        // full package is downloaded instead.
        if (delta is not null && SafePath.IsSafeFileName(delta.FileName))
        {
            var deltaFile = Path.Combine(dir, delta.FileName);
            await DownloadAsync(delta.Url, deltaFile, delta.Size, delta.Sha256, ct);
            return new StagedCandidate(component, offer.Version, manifestFile, deltaFile, delta.BaseVersion);
        }
        // Unlike the delta case, an unsafe package name has no fallback and aborts the fetch.
        if (!SafePath.IsSafeFileName(offer.Package.FileName))
            throw new UpdateRejectedException("bad_package", "Paket adı geçersiz.");
        var file = Path.Combine(dir, offer.Package.FileName);
        await DownloadAsync(offer.Package.Url, file, offer.Package.Size, offer.Package.Sha256, ct);
        return new StagedCandidate(component, offer.Version, manifestFile, file);
    }

    public async Task ReportAsync(ApplyResult result, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync("api/v1/updates/terminal-report", new
        {
            machine = Environment.MachineName,
            component = result.Component,
            from = result.FromVersion,
            to = result.ToVersion,
            outcome = result.Outcome,
            code = result.Code,
            detail = result.Detail is { Length: > 500 } ? result.Detail[..500] : result.Detail,
        }, UpdateFormat.Json, ct);
    }

    /// <summary>
    /// Sunucudaki bir dosyayı hedefe indirir ve boyut/hash ile doğrular; hedef zaten
    /// varsa ve doğrulanıyorsa yeniden indirmez.
    /// </summary>
    public async Task DownloadAsync(string? url, string target, long size, string sha256, CancellationToken ct)
    {
        if (File.Exists(target))
        {
            try
            {
                // A complete earlier download is kept, so a repeated fetch of the same offer costs
                // no transfer.
                PackageStager.VerifyPackageFile(target, size, sha256);
                return;     // zaten var ve bütün — yeniden indmirme.
            }
            catch (UpdateRejectedException) { File.Delete(target); }
        }
        await HttpDownloader.DownloadAsync(_http, url, target, size, sha256, _log, ct);
    }
}
