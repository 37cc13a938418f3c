/*
 * Finds POS servers on the local network by listing candidate IPv4 addresses, checking each for an
 * open TCP port, and asking the hosts that accept for their server info over HTTP. Hosts produces
 * the candidates lazily and uses IsVirtualAdapter to filter adapters. ScanAsync runs
 * ConnectsAsync, a short TCP connect, on every candidate, then calls ProbeAsync, the HTTP request,
 * on each host that accepts. ProbeAsync can also be called on its own for a typed address. Results
 * and progress reach the caller through IProgress callbacks as they arrive.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Galvotec.Pos.Contracts.SystemInfo;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Yerel ağda çalışan sunucuları keşfeden istemci. İki yol sunar:
/// <list type="bullet">
/// <item><see cref="ScanAsync"/> — etkin adaptörlerin alt ağlarındaki tüm adreslerde bilinen portu dener
/// ve yanıt verenleri yoklar.</item>
/// <item><see cref="ProbeAsync"/> — tek bir URL yokla (el ile ip:port girişi için).</item>
/// </list>
/// </summary>
public sealed class ServerDiscovery : IServerDiscovery
{
    /// <summary>
    /// A connect attempt on a silent address is abandoned after 350 ms, so a sweep over many
    /// unanswered hosts finishes in bounded time.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private readonly ILogger<ServerDiscovery> _log;

    public ServerDiscovery(ILogger<ServerDiscovery> log) => _log = log;

    public async Task<DiscoveredServer?> ProbeAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;
        // CreateProbe returns the client together with a thumb delegate, which is only invoked
        // once the request has returned a body.
        var (c, thumb) = Api.PosHttpHandlerFactory.CreateProbe(ProbeTimeout);
        using var _ = c;
        try
        {
            var info = await c.GetFromJsonAsync<ServerInfoDto>(
                new Uri(uri, "/api/bootstrap/server-info"), Galvotec.Pos.Contracts.PosJson.Options, ct)
                .ConfigureAwait(false);
            return info is null ? null : new DiscoveredServer(uri.GetLeftPart(UriPartial.Authority), info, thumb());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network errors, timeouts, caller cancellation and malformed JSON all become a null
            // result logged at debug level; other exceptions propagate.
            _log.LogDebug("{Url} yoklama hatası: {Msg}", url, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Alt ağdaki tüm ana bilgisayarları yokla: bilinen porta bağlanabilenler sunucu bilgisi için sorgulanır.
    /// </summary>
    public async Task ScanAsync(
        IProgress<DiscoveredServer> found, IProgress<int>? percent, CancellationToken ct)
    {
        // Materialised once so the count is known for the percentage; with one /24 the list holds
        // loopback plus 254 addresses, 255 in all.
        var hosts = Hosts().ToList();
        _log.LogInformation("Ağ taraması: {Count} ana bilgisayar", hosts.Count);
        // At most 48 hosts are connected to or probed at the same time.
        using var gate = new SemaphoreSlim(48);
        int done = 0;
        await Task.WhenAll(hosts.Select(async ip =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A raw TCP connect to port 5150 comes first, so HTTP probing is spent only on
                // hosts that accept it.
                if (await ConnectsAsync(ip, 5150, ct).ConfigureAwait(false))
                {
                    // A null first probe is retried once on the same URL before the host is
                    // dropped.
                    var hit = await ProbeAsync($"http://{ip}:5150", ct).ConfigureAwait(false)
                              ?? await ProbeAsync($"http://{ip}:5150", ct).ConfigureAwait(false);
                    if (hit is not null) found.Report(hit);
                }
            }
            finally
            {
                // Runs in finally, so a host whose connect or probe throws still frees its slot
                // and counts toward progress.
                gate.Release();
                // Interlocked keeps the shared counter consistent across concurrent tasks; with
                // 255 hosts the 51st completion reports 51*100/255 = 20, and Math.Max guards
                // against a zero count.
                percent?.Report(Interlocked.Increment(ref done) * 100 / Math.Max(1, hosts.Count));
            }
        })).ConfigureAwait(false);
    }

    private static async Task<bool> ConnectsAsync(IPAddress ip, int port, CancellationToken ct)
    {
        using var sock = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        // The linked source is cancelled by either the caller's token or the 350 ms timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(ConnectTimeout);
        try
        {
            await sock.ConnectAsync(ip, port, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Tells the two apart: a caller cancellation is rethrown, while a refusal or the local
            // timeout only means false.
            ct.ThrowIfCancellationRequested();
            return false;
        }
    }

    /// <summary>
    /// Yields loopback first, then every .1 to .254 address of each distinct /24 on active,
    /// non-virtual IPv4 adapters, whatever the real mask is.
    /// </summary>
    /// <summary>Loopback, tunnel and virtual machine adapters are not scanned.</summary>
    internal static bool IsVirtualAdapter(string name, string description, NetworkInterfaceType type) =>
        type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
        || new[] { "virtual", "vmware", "hyper-v", "vbox", "virtualbox", "vethernet", "docker", "wsl", "tap-", "vpn" }
            .Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase) || description.Contains(k, StringComparison.OrdinalIgnoreCase));

    internal static IEnumerable<IPAddress> Hosts()
    {
        // Remembers each /24 prefix already yielded, so a prefix seen on several adapters or
        // addresses is scanned once.
        var set = new HashSet<string>();
        yield return IPAddress.Loopback;
        foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nif.OperationalStatus != OperationalStatus.Up ||
                IsVirtualAdapter(nif.Name, nif.Description, nif.NetworkInterfaceType))
                continue;
            foreach (var ua in nif.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var b = ua.Address.GetAddressBytes();
                // Link-local 169.254.x.x addresses are skipped.
                if (b[0] == 169 && b[1] == 254) continue;
                var prefix = $"{b[0]}.{b[1]}.{b[2]}";
                if (!set.Add(prefix)) continue;
                for (int i = 1; i < 255; i++) yield return IPAddress.Parse($"{prefix}.{i}");
            }
        }
    }
}
