/*
 * Checks whether the configured POS server can be reached, and pairs the desktop with a server
 * running on this PC. CheckServerAsync reads the server URL from settings and sends /health, then
 * /info, through one lazily built client. It merges both answers into a ServerCheck, and its
 * exceptions become a reach value through Classify and Describe. PairLocalAsync probes localhost
 * over https first and accepts it only when the observed certificate fingerprint matches a known
 * one; it then falls back to plain http. The static helpers decide whether a URL points at this
 * machine.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using Galvotec.Pos.Contracts;
using Galvotec.Pos.Contracts.Http;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Startup;

public sealed class StartupProbe : IStartupProbe
{
    private const string Health = "/health";
    private const string Info = "/info";

    /// <summary>
    /// This is the Timeout of the shared client, so it applies to /health and /info separately, not
    /// to the pair together.
    /// </summary>
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Used only by the migration probe in PairLocalAsync.
    /// </summary>
    public const int LoopbackHttpPort = 5149;
    public const string CloudUrl = "https://lisans.example/";

    private readonly ISettingsStore _settings;
    private readonly ILogger<StartupProbe> _log;
    private readonly ICloudReachabilityProbe? _cloud;
    // Lazy: ayarlar ilk ihtiyac aninda okunur.
    private HttpClient? _client;

    /// <summary>
    /// The first access builds the client from the settings current at that moment; later settings
    /// changes do not rebuild it.
    /// </summary>
    private HttpClient Client => _client ??= CreateClient();

    private HttpClient CreateClient()
    {
        var handler = PosHttpHandlerFactory.Create(_settings);
        // The 3-second connect timeout sits below the 4-second request timeout, so an unreachable
        // host fails while connecting rather than at the overall limit.
        handler.ConnectTimeout = TimeSpan.FromSeconds(3);
        // Pooled connections are reused for at most 30 seconds, after which new connections are
        // opened.
        handler.PooledConnectionLifetime = TimeSpan.FromSeconds(30);
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = HealthTimeout,
        };
    }

    /// <summary>
    /// The cloud probe is optional; when it is null, CheckCloudAsync only returns its result and
    /// reports it nowhere.
    /// </summary>
    public StartupProbe(ISettingsStore settings, ILogger<StartupProbe> log, ICloudReachabilityProbe? cloud = null)
    {
        _settings = settings;
        _log = log;
        _cloud = cloud;
    }

    public async Task<ServerCheck> CheckServerAsync(CancellationToken ct)
    {
        var url = _settings.Current.ServerUrl;
        // A missing or relative URL yields NoAddress without any network call.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var baseUri))
        {
            return new ServerCheck(ServerReach.NoAddress);
        }

        try
        {
            ServerCheck outcome;
            try
            {
                using var health = await Client.GetAsync(new Uri(baseUri, Health), ct).ConfigureAwait(false);
                outcome = await HealthParser.ParseAsync(health, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // This path runs only for the client's own timeout, not for caller cancellation.
                // The health step is then treated as Ok so that /info is still tried.
                _log.LogInformation(
                    "Sildirme oncesi lokal /health cevabi {Url} oncesi kontrol edilmedi; tam /info denemesi gerektigi gibi suruyor",
                    url);
                outcome = new ServerCheck(ServerReach.Ok, null, null, null, true, null,
                    "/health zaman asimina ugradi; /info ile devam edildi", null);
            }

            // Any non-Ok health result is returned as is, and /info is skipped.
            if (outcome.Reach != ServerReach.Ok)
            {
                return outcome;
            }

            using var infoResponse = await Client.GetAsync(new Uri(baseUri, Info), ct).ConfigureAwait(false);

            if (!infoResponse.IsSuccessStatusCode)
            {
                // A problem body decides the result when HealthParser can read one. Otherwise the
                // result is Timeout with the status code, e.g. a 500 gives "/info HTTP 500".
                return await HealthParser.FromProblemAsync(infoResponse, ct).ConfigureAwait(false)
                    ?? new ServerCheck(ServerReach.Timeout, Technical: $"/info HTTP {(int)infoResponse.StatusCode}");
            }

            var info = await infoResponse.Content.ReadFromJsonAsync<ServerInfoDto>(PosJson.Options, ct).ConfigureAwait(false);
            // A body that deserializes to null, such as the JSON literal null, is reported as
            // NotPelrito.
            return info is null
                ? new ServerCheck(ServerReach.NotPelrito, Technical: "/info govdesi okunamadi")
                : Ok(info);

            // Keeps every field of the health outcome, including the timeout flag and message, and
            // adds the /info payload and its version.
            ServerCheck Ok(ServerInfoDto value) => outcome with
            {
                Info = value,
                ServerVersion = value.Version,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates; only timeouts and transport or parse errors become a
            // ServerCheck.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException
            or JsonException or NotSupportedException)
        {
            var reach = Classify(ex);
            _log.LogInformation("/info ulasilamadi ({Reach}) {Url}: {Error}", reach, url, ex.Message);
            return new ServerCheck(reach, Technical: url + " -> " + Describe(ex));
        }
    }

    /// <summary>
    /// Uses its own short-lived client with a 3-second timeout and a HEAD request read up to the
    /// headers only. It returns true whenever any response arrives; the status classification is
    /// passed only to the cloud probe.
    /// </summary>
    public async Task<bool> CheckCloudAsync(CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var req = new HttpRequestMessage(HttpMethod.Head, CloudUrl);
            using var resp = await http.SendAsync(
                req,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);

            var reachable = CloudReachabilityState.Classify(resp.StatusCode) == CloudProbeOutcome.Reachable;
            _cloud?.ReportCloudResult(reachable);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // When the caller cancelled, nothing is reported, so an aborted check does not mark
            // the cloud as unreachable.
            if (!ct.IsCancellationRequested) _cloud?.ReportCloudResult(false);
            return false;
        }
    }

    /// <summary>
    /// Tries https on the configured local port, then the plain-http loopback port for a
    /// fingerprint, then plain http on the configured port. Each stage returns as soon as it can
    /// decide.
    /// </summary>
    public async Task<LocalPairResult> PairLocalAsync(CancellationToken ct)
    {
        var port = PortFromLocalUrl(_settings.Current.ServerUrl);
        var httpsUrl = $"https://localhost:{port}";

        // The result may be null; every use below checks it with a pattern or ?. before reading
        // fields.
        var defaults = MachineDefaults.Read();
        var tls = await TryLocalAsync(httpsUrl, ct).ConfigureAwait(false);
        if (tls.Gate is { } tlsGate && tls.Observed is not null)
        {
            // Accepted only on the main machine whose pinned fingerprint, after normalizing,
            // equals the one seen on the https connection. Any other gate result is refused with
            // the gate's reach.
            return defaults is { IsMain: true } && defaults.CertificateSha256 is { } pinned
                && PosHttp.Normalize(pinned) == tls.Observed
                ? new LocalPairResult(true, httpsUrl, tls.Observed, tlsGate, "lokal sunucu güvenli eşleştirildi")
                : new LocalPairResult(false, null, null, tlsGate,
                    httpsUrl + " sertifikası ürün yüklemesiyle eşleşmedi — yalnızca bu bilgisayarın ürün kurulduğu localhost adresi kabul edilir");
        }

        if (tls.Info is not null && tls.Observed is not null)
        {
            // The same pin check as above, applied when https answered /info successfully.
            if (defaults is { IsMain: true } && defaults.CertificateSha256 is { } pinned
                && PosHttp.Normalize(pinned) == tls.Observed)
            {
                return new LocalPairResult(true, httpsUrl, tls.Observed, ServerReach.Ok,
                    "lokal sunucu güvenli eşleştirildi");
            }

            var migration = await TryLocalAsync($"http://localhost:{LoopbackHttpPort}", ct).ConfigureAwait(false);
            // Prefers the fingerprint advertised by the plain-http loopback server on
            // LoopbackHttpPort; only when that probe returns no info does it fall back to this
            // PC's product fingerprint from the machine defaults.
            var migrationFingerprint = migration.Info?.CertificateSha256 ?? defaults?.CertificateSha256;
            return migrationFingerprint is not null && PosHttp.Normalize(migrationFingerprint) == tls.Observed
                ? new LocalPairResult(true, httpsUrl, tls.Observed, ServerReach.Ok,
                    migration.Info is not null
                        ? "güncelleme öncesi lokal sunucu üreticinin yansıtılmış sertifikasıyla güvenli eşleştirildi"
                        : "güncelleme öncesi lokal sunucu bu PC'nin ürün sertifikasıyla güvenli eşleştirildi")
                : new LocalPairResult(false, null, null, ServerReach.CertificateMismatch,
                    "lokal sunucu sertifikası ne üreticinin yansıtılmış dosyasıyla ne de bu PC'nin ürün parmağıyla eşleşti");
        }

        // Plain http on the configured port is accepted only when the server itself reports that
        // https is disabled.
        var info = await TryLocalAsync($"http://localhost:{port}", ct).ConfigureAwait(false);
        if (info.Info is not null && !info.Info.HttpsEnabled)
        {
            return new LocalPairResult(true, $"http://localhost:{port}", null, ServerReach.Ok,
                "lokal sunucu http üzerinden eşleştirildi");
        }

        if (info.Gate is { } gate)
        {
            return new LocalPairResult(false, null, null, gate,
                $"http://localhost:{port}" + " sertifikası ürün yüklemesiyle eşleşmedi — yalnızca bu bilgisayarın ürün kurulduğu localhost adresi kabul edilir");
        }

        // A null https error means https answered, but no branch above accepted it, so the result
        // is NotPelrito. The detail joins the https error and, if present, the http one.
        var reach = tls.Error is null ? ServerReach.NotPelrito : Classify(tls.Error);
        var detail = httpsUrl + " -> " + (tls.Error is null ? "eşleşmeyen bir yayın cevabı" : Describe(tls.Error))
            + (info.Error is null ? string.Empty : " | http -> " + Describe(info.Error));
        return new LocalPairResult(false, null, null, reach, detail);
    }

    private static async Task<LocalProbe> TryLocalAsync(string baseUrl, CancellationToken ct)
    {
        // Each call builds and disposes its own probe client, so no connection or captured
        // fingerprint carries over between the https and http attempts.
        var (client, observed) = PosHttpHandlerFactory.CreateProbe(TimeSpan.FromSeconds(3));
        using (client)
        {
            try
            {
                using var response = await client.GetAsync(baseUrl.TrimEnd('/') + Info, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A problem body that carries a reach becomes the Gate; otherwise the status
                    // code is wrapped as an HttpRequestException so Classify can map 404 to
                    // NotPelrito.
                    return await HealthParser.FromProblemAsync(response, ct).ConfigureAwait(false) is { Reach: var mismatchReach }
                        ? new LocalProbe(null, observed(), null, mismatchReach)
                        : new LocalProbe(null, observed(), new HttpRequestException(
                            $"/health HTTP {(int)response.StatusCode}",
                            null,
                            response.StatusCode), null);
                }

                // The DTO may be null for a null JSON body; callers test Info before use.
                var dto = await response.Content.ReadFromJsonAsync<ServerInfoDto>(PosJson.Options, ct).ConfigureAwait(false);
                return new LocalProbe(dto, observed(), null, null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                // Transport and parse errors are returned in Error rather than thrown. observed()
                // is still read, so a fingerprint can accompany a failed probe.
                return new LocalProbe(null, observed(), ex, null);
            }
        }
    }

    internal static int PortFromLocalUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsLocalHost(uri) && !uri.IsDefaultPort
            ? uri.Port : 5150;

    /// <summary>
    /// Loopback hosts and this computer's name, compared without regard to case, count as local.
    /// </summary>
    public static bool IsLocalHost(Uri uri) => uri.IsLoopback
        || uri.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    public static bool IsLocalAddress(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsLocalHost(uri);

    /// <summary>Bu bilgisayarin aktif IP adresleri.</summary>
    internal static Func<IReadOnlySet<string>> OwnAddresses { get; set; } = OwnNicAddresses;

    public static bool IsOwnAddress(string? url)
    {
        // Only IPv4 or IPv6 literals are checked; hostnames and local URLs return false here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || IsLocalHost(uri)
            || uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6))
        {
            return false;
        }
        // Uri keeps IPv6 hosts in brackets, so they are trimmed before parsing, e.g. [fe80::1]
        // becomes fe80::1.
        if (!System.Net.IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip))
        {
            return false;
        }

        try
        {
            // Compares the parsed address in its ToString form with the interface addresses in the
            // same form. A failure while enumerating gives false.
            return OwnAddresses().Contains(ip.ToString());
        }
        catch
        {
            return false;
        }
    }

    public static string LocalEquivalent(string url)
    {
        var uri = new Uri(url, UriKind.Absolute);
        return $"{uri.Scheme}://localhost:{(uri.IsDefaultPort ? 5150 : uri.Port)}";
    }

    /// <summary>
    /// Collects unicast addresses of interfaces that are Up. Enumeration errors leave the set
    /// partial or empty instead of throwing.
    /// </summary>
    private static IReadOnlySet<string> OwnNicAddresses()
    {
        HashSet<string> found = new(StringComparer.Ordinal);
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    found.Add(ip.Address.ToString());
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
        }
        return found;
    }

    /// <summary>
    /// Walks the inner-exception chain, and the first decisive type wins. An HttpRequestException
    /// wrapping a refused SocketException gives Refused, because a non-404 HttpRequestException
    /// moves on to its inner exception. A chain with nothing decisive gives Timeout.
    /// </summary>
    public static ServerReach Classify(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            {
                return ServerReach.CertificateMismatch;
            }
            if (current is SocketException socketException)
            {
                return socketException.SocketErrorCode == SocketError.ConnectionRefused
                    ? ServerReach.Refused
                    : ServerReach.Timeout;
            }
            if (current is HttpRequestException h)
            {
                if (h.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return ServerReach.NotPelrito;
                }
                continue;
            }
            if (current is JsonException or NotSupportedException)
            {
                return ServerReach.NotPelrito;
            }
        }
        return ServerReach.Timeout;
    }

    internal static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // Keeps at most three levels, outermost first, e.g. "HttpRequestException -> msg <-
        // SocketException -> msg".
        for (var current = ex; current is not null && parts.Count < 3; current = current.InnerException)
        {
            parts.Add(current.GetType().Name + " -> " + current.Message);
        }
        return string.Join(" <- ", parts);
    }

    /// <summary>
    /// Holds one local probe's outcome. Info is set on success, Gate when a problem body supplied a
    /// reach, and Error otherwise, while Observed is filled in every case.
    /// </summary>
    private sealed record LocalProbe(ServerInfoDto? Info, string? Observed, Exception? Error, ServerReach? Gate);
}
