/*
 * Pairs a desktop client with a cashier server and records the outcome as a JSON defaults file in
 * the client directory. PairAsync picks the main or terminal path by mode. Each path calls
 * TryGetInfoAsync to fetch the server's info endpoint and to capture the SHA-256 of the
 * certificate presented during the TLS handshake. The resulting DesktopDefaults record is written
 * with the shared web-style options, and in main mode a grouped fingerprint text file is also
 * written. SeedUser later reads that defaults file and copies the address and fingerprint into the
 * user settings file only when no server address is set there yet.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Galvotec.Setup.Tools;

/// <summary>
/// Native client pairing: resolves the main cashier from the loopback probe when
/// present, otherwise the supplied server address, and writes
/// desktop-defaults.json beside Desktop.exe.
/// </summary>
public sealed class ClientPairing
{
    public const string DefaultsFileName = "desktop-defaults.json";
    public const string FingerprintFileName = "sunucu-parmak-izi.txt";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, so the same options
    /// both write DesktopDefaults and parse ServerInfo; null CertificateSha256 and Source are left
    /// out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly SetupOptions _o;
    private readonly Log _log;

    public ClientPairing(SetupOptions o, Log log)
    {
        _o = o;
        _log = log;
    }

    /// <summary>
    /// Returns a process exit code: 0 when the result is paired or the mode is Terminal, 1 for an
    /// unpaired main client. A fingerprint mismatch throws from the pairing step, so no defaults
    /// file is written in that case.
    /// </summary>
    public async Task<int> PairAsync()
    {
        var defaults = _o.Mode == ClientMode.Main
            ? await PairMainAsync().ConfigureAwait(false)
            : await PairTerminalAsync().ConfigureAwait(false);

        Directory.CreateDirectory(_o.ClientDir);
        var path = Path.Combine(_o.ClientDir, DefaultsFileName);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(defaults, Json)).ConfigureAwait(false);
        _log.Ok($"Desktop varsayılanı yazıldı: {path} (adres {defaults.ServerUrl}, eşleşme: {(defaults.Paired ? "VAR" : "YOK — sihirbaz sorar")})");

        // Publish the observed fingerprint next to the installed bits as the manual
        // fallback for clients that cannot reach this cashier automatically.
        if (_o.Mode == ClientMode.Main && defaults.CertificateSha256 is not null)
        {
            // Group splits the 64 hex digits into 16 space-separated blocks of four, so the value
            // is easier to read aloud and type on a terminal.
            await File.WriteAllTextAsync(
                Path.Combine(_o.ClientDir, FingerprintFileName),
                "GALVOTEC Adisyon ana kasa sertifika parmak izi (ek terminal kurulumunda girilir):\r\n"
                + Group(defaults.CertificateSha256) + "\r\n").ConfigureAwait(false);
        }

        // Unpaired default = honest failure: Desktop then runs its visible
        // server wizard instead of trusting an unverified cert. Never fabricate a pairing.
        return defaults.Paired || _o.Mode == ClientMode.Terminal ? 0 : 1;
    }

    private async Task<DesktopDefaults> PairMainAsync()
    {
        var url = $"https://localhost:{_o.HttpsPort}";
        var loopback = $"http://127.0.0.1:{_o.LoopbackPort}";
        // The deadline is checked only at the top of the loop, and each iteration runs two probes
        // of up to 5 seconds plus a 2-second wait, so the total can overrun the timeout. With a
        // timeout of 0 the loop never runs and the result is main-unreachable.
        var deadline = DateTime.UtcNow.AddSeconds(_o.HealthTimeoutSeconds);

        _log.Info($"Ana kasa eşleştirmesi: {url} (en çok {_o.HealthTimeoutSeconds} sn)");
        while (DateTime.UtcNow < deadline)
        {
            // With observe false the probe's Observed is always null, so only the loopback Info is
            // used, as the self-reported claim to cross-check.
            var claimedLocal = await TryGetInfoAsync(loopback, false);
            var (info, observed) = await TryGetInfoAsync(url, observe: true);
            // The property pattern matches only a non-null info whose HttpsEnabled is false; a
            // failed probe (null) does not count as HTTPS being off.
            if (info is { HttpsEnabled: false } || claimedLocal.Info is { HttpsEnabled: false })
            {
                // A client that talks HTTP must pin as http, never as a phantom https.
                _log.Warn("Sunucuda HTTPS kapalı (Security:Https:Enabled=false); düz HTTP ile eşleştiriliyor (sabitleme yok).");
                return new DesktopDefaults
                {
                    Mode = "main",
                    ServerUrl = $"http://localhost:{_o.HttpsPort}",
                    Paired = true,
                    Source = "main-http",
                };
            }

            // /api/v1/system/info is public and self-asserted; the thumbprint is only
            // believable because WE observed it live during the TLS handshake above.
            if (info is not null && observed is not null)
            {
                // The loopback answer is preferred over the claim sent back on the TLS connection
                // itself.
                var claimed = claimedLocal.Info?.CertificateSha256 ?? info.CertificateSha256;
                var source = claimedLocal.Info is not null ? "main-loopback-crosscheck" : "main-tls-localhost";
                // Normalize strips separators and uppercases, matching the uppercase output of
                // Convert.ToHexString; "ab:cd…" and "ABCD…" compare equal. A mismatch throws at
                // once and is not retried.
                if (claimed is null || Normalize(claimed) != observed)
                {
                    throw new InvalidOperationException(
                        "Sunucunun bildirdiği sertifika parmak izi bağlantıda görülenle uyuşmuyor; eşleştirme yapılmadı.");
                }

                _log.Ok($"Sertifika eşleşti ({source}): {Group(observed)}");
                return new DesktopDefaults
                {
                    Mode = "main",
                    ServerUrl = url,
                    CertificateSha256 = observed,
                    Paired = true,
                    Source = source,
                };
            }

            // Reached when either probe got no info or no certificate was seen; the loop retries
            // until the deadline.
            await Task.Delay(2000).ConfigureAwait(false);
        }

        _log.Warn("Sunucuya ulaşılamadı; otomatik eşleştirme yapılamadı. Desktop ilk açılışta sunucu sihirbazını gösterecek (servis başlayınca 'Galvotec.Setup.Tools pair-client --mode main' tekrar çalıştırılabilir).");
        return new DesktopDefaults { Mode = "main", ServerUrl = url, Paired = false, Source = "main-unreachable" };
    }

    private async Task<DesktopDefaults> PairTerminalAsync()
    {
        // NormalizeUrl returns null for blank or unparseable input, which turns into this
        // exception.
        var url = NormalizeUrl(_o.ServerBaseUrl)
            ?? throw new ArgumentException("Ek terminal için ana kasa adresi gerekli (ör. 192.168.1.10 ya da https://192.168.1.10:5150).");

        // A loopback address only produces a warning; pairing still proceeds with it.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && (parsed.IsLoopback || parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
        {
            _log.Warn("Ek terminal adresi bu bilgisayarı gösteriyor (localhost). Ana kasanın ağ adresini girin.");
        }

        // A SHA-256 digest is 32 bytes, so 64 hex digits. Because Normalize drops non-hex
        // characters, input with spaces or colons still passes.
        var given = string.IsNullOrWhiteSpace(_o.Fingerprint) ? null : Normalize(_o.Fingerprint!);
        if (given is not null && given.Length != 64)
        {
            throw new ArgumentException("Parmak izi 64 onaltılık hane (SHA-256) olmalı; ana kasa ekranındaki değeri girin.");
        }

        // A single attempt with an 8-second timeout. The certificate is observed only for https
        // addresses; over plain HTTP the validation callback never runs.
        var (info, observed) = await TryGetInfoAsync(url, observe: url.StartsWith("https", StringComparison.OrdinalIgnoreCase), 8);
        if (info is null)
        {
            _log.Warn($"Ana kasaya şu an ulaşılamadı ({url}). Kurulum sürüyor; adres Desktop varsayılanına yazılıyor.");
        }

        // For http addresses the result is paired regardless of reachability, and any given
        // fingerprint is discarded.
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            _log.Warn("Düz HTTP adresi: sertifika sabitleme yok (yalnız geliştirme/test).");
            return new DesktopDefaults { Mode = "terminal", ServerUrl = url, Paired = true, Source = "terminal-http" };
        }

        // No fingerprint given: never silently trust — Desktop's wizard observes and
        // validates the certificate interactively at first connection.
        if (given is null)
        {
            if (observed is not null)
            {
                _log.Info($"Görülen sertifika: {Group(observed)} — kurulumda parmak izi girilmediği için sabitlenmedi; Desktop sihirbazı doğrulatacak.");
            }

            return new DesktopDefaults { Mode = "terminal", ServerUrl = url, Paired = false, Source = "terminal-no-fingerprint" };
        }

        // When the server was unreachable, observed is null, so the given fingerprint is accepted
        // unchecked and marked offline.
        if (observed is { } seen && seen != given)
        {
            throw new InvalidOperationException(
                $"Girilen parmak izi ana kasanın sertifikasıyla UYUŞMUYOR (görülen {Group(seen)}). Ana kasa ekranındaki değeri kontrol edin; araya giren bir cihaz olabilir.");
        }

        _log.Ok(observed is null ? "Parmak izi girildi (ana kasa kapalı; ilk bağlantıda Desktop doğrular)." : "Parmak izi ana kasa sertifikasıyla eşleşti.");
        return new DesktopDefaults
        {
            Mode = "terminal",
            ServerUrl = url,
            CertificateSha256 = given,
            Paired = true,
            Source = observed is null ? "terminal-fingerprint-offline" : "terminal-fingerprint-verified",
        };
    }

    /// <summary>
    /// Each call builds its own handler, so the captured local variable belongs to this probe only.
    /// Returns Info null on transport, timeout or JSON failure; Observed can still be set if the
    /// handshake succeeded before the failure.
    /// </summary>
    private async Task<InfoProbe> TryGetInfoAsync(string baseUrl, bool observe, int timeoutSeconds = 5)
    {
        // A SocketsHttpHandler is used on purpose: it carries the validation callback in its
        // own configuration, so each probe's capture is isolated.
        string? observed = null;
        // ConnectTimeout bounds connection setup and the HttpClient Timeout bounds the whole
        // request; a request timeout surfaces as TaskCanceledException.
        using var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(timeoutSeconds),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // OBSERVE ONLY. Pairing pins nothing from a network callback; the observed
                    // thumbprint is compared afterwards. Chain result is ignored on purpose.
                    if (cert is not null)
                    {
                        // Hashes the DER bytes of the leaf certificate, giving 64 uppercase hex
                        // characters.
                        observed = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
                    }

                    // Returning true for any non-null certificate lets the request proceed even
                    // with an untrusted chain; a null certificate fails the handshake, which
                    // surfaces as HttpRequestException.
                    return cert is not null;
                },
            },
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        try
        {
            // A non-success status throws HttpRequestException, and a JSON body of null yields a
            // null info.
            var info = await http.GetFromJsonAsync<ServerInfo>($"{baseUrl.TrimEnd('/')}/api/v1/system/info", Json).ConfigureAwait(false);
            return new InfoProbe(info, observe ? observed : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Other exception types propagate to the caller.
            return new InfoProbe(null, observe ? observed : null);
        }
    }

    /// <summary>
    /// Always returns 0. An absent or unpaired defaults file, or an already-configured user, is
    /// only logged.
    /// </summary>
    public int SeedUser()
    {
        // Seeds the user profile so a machine that already exists (installed/
        // upgraded WITHOUT this bootstrap, or a secondary account) needs no pair-client run
        // at all. Existing user data always wins; seeding happens only when the user has no
        // server yet.
        var src = Path.Combine(_o.ClientDir, DefaultsFileName);
        if (!File.Exists(src))
        {
            _log.Info("Desktop varsayılanı yok; tohumlama atlandı.");
            return 0;
        }

        // A malformed defaults file throws JsonException here, because nothing in this method
        // catches it.
        var defaults = JsonSerializer.Deserialize<DesktopDefaults>(File.ReadAllText(src), Json);
        if (defaults is null || !defaults.Paired || string.IsNullOrWhiteSpace(defaults.ServerUrl))
        {
            _log.Info("Varsayılan eşleşmemiş (parmak izi yok); Desktop ilk açılışta sunucu sihirbazını gösterecek.");
            return 0;
        }

        var dest = Paths.UserSettingsFile;
        if (File.Exists(dest))
        {
            try
            {
                // Only a non-blank string under the exact key serverUrl counts as configured. An
                // unreadable file falls through and is replaced, losing any other keys.
                using var doc = JsonDocument.Parse(File.ReadAllText(dest));
                if (doc.RootElement.TryGetProperty("serverUrl", out var u)
                    && u.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(u.GetString()))
                {
                    _log.Info($"Kullanıcı ayarı zaten yapılandırılmış ({u.GetString()}); dokunulmadı.");
                    return 0;
                }
            }
            catch (JsonException)
            {
                _log.Warn("Kullanıcı ayarı okunamadı; varsayılanla yeniden yazılıyor.");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var settings = new Dictionary<string, object?>
        {
            ["serverUrl"] = defaults.ServerUrl,
        };
        if (!string.IsNullOrWhiteSpace(defaults.CertificateSha256))
        {
            settings["certificateSha256"] = defaults.CertificateSha256;
        }

        // Writing to a temporary file and then moving it over the target means the settings file
        // is never left half-written.
        var tmp = dest + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, dest, overwrite: true);
        _log.Ok($"Desktop ayarı tohumlandı: {dest} ({defaults.ServerUrl})");
        return 0;
    }

    public static string? NormalizeUrl(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var text = input.Trim().TrimEnd('/');
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        // Uri reports the scheme's default port even when none was typed, so the text is checked
        // for an explicit ":port". Without one, 5150 is used.
        var port = !uri.IsDefaultPort || text.Contains($":{uri.Port}", StringComparison.Ordinal) ? uri.Port : 5150;
        // DnsSafeHost omits the brackets, so they are added back to keep an IPv6 address valid in
        // the URL.
        var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.DnsSafeHost + "]" : uri.Host;
        return $"{uri.Scheme}://{host}:{port}";
    }

    /// <summary>
    /// Keeps hex digits only and uppercases them, e.g. "ab cd:ef" becomes "ABCDEF".
    /// </summary>
    public static string Normalize(string thumbprint)
        => new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Four-character blocks with a shorter final block: "ABCDEF123" gives (9+3)/4 = 3 blocks,
    /// "ABCD EF12 3".
    /// </summary>
    private static string Group(string hex)
        => string.Join(" ", Enumerable.Range(0, (hex.Length + 3) / 4)
            .Select(i => hex.Substring(i * 4, Math.Min(4, hex.Length - i * 4))));

    public sealed record DesktopDefaults
    {
        public int Format { get; init; } = 1;
        public string Mode { get; init; } = "main";
        public string ServerUrl { get; init; } = "";
        public string? CertificateSha256 { get; init; }
        public bool Paired { get; init; }
        public string? Source { get; init; }
        /// <summary>
        /// Local time at the moment the record is created, serialized with its offset.
        /// </summary>
        public DateTimeOffset WrittenAt { get; init; } = DateTimeOffset.Now;
    }

    private sealed record InfoProbe(ServerInfo? Info, string? Observed);

    /// <summary>
    /// Filled by name-matching the info endpoint's JSON onto the constructor parameters.
    /// </summary>
    private sealed record ServerInfo(string Version, bool HttpsEnabled, string? CertificateSha256, bool SetupRequired);
}
