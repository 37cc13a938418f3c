/*
 * Finds Pavo fiscal devices on the machine's private IPv4 /24 subnets. ScanAsync builds the target
 * list with Targets, from LocalPrivateAddresses unless addresses are passed in, and probes each
 * address under a semaphore that caps concurrent probes. A probe first checks the secure port with
 * a short timeout and, only if it is open, posts a Ping body. The reply counts as a device when
 * its normalized serial starts with PAV and is 6 to 32 characters long. Per-probe timeouts and
 * network or parse errors become a null result, while cancelling the caller's token propagates.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotec.Pos.Fiscal.Vendors.Pavo;

/// <summary>Portu açık, Pavo protokolü konuşan bir mali cihaz.</summary>
public sealed record PavoDiscoveredDevice(string Host, int Port, string Serial);

/// <summary>
/// Yerel ağda Pavo mali cihaz arar. Her adreste önce port denenir; açıksa kısa
/// zaman aşımlı bir Ping atılır ve geçerli seri numarası döndüren cihaz Pavo sayılır.
/// Dış paketsiz, System.Net.Http ile.
/// </summary>
public sealed class PavoDiscovery
{
    /// <summary>
    /// Injectable port check; it may throw SocketException or OperationCanceledException, which
    /// ProbeAsync treats as a closed port.
    /// </summary>
    private readonly Func<string, int, CancellationToken, Task<bool>> _portOpen;
    private readonly HttpMessageHandler _handler;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _pingTimeout;
    private readonly int _parallelism;

    /// <param name="portOpen">Port açık mı testi. Verilmezse TCP bağlantısı.</param>
    /// <param name="handler">HTTP mesaj işleyicisi. Testte sahte yanıt.</param>
    public PavoDiscovery(
        Func<string, int, CancellationToken, Task<bool>>? portOpen = null,
        HttpMessageHandler? handler = null,
        TimeSpan? connectTimeout = null,
        TimeSpan? pingTimeout = null,
        int parallelism = 64)
    {
        _portOpen = portOpen ?? TcpOpenAsync;
        _connectTimeout = connectTimeout ?? TimeSpan.FromMilliseconds(400);
        _pingTimeout = pingTimeout ?? TimeSpan.FromSeconds(4);
        // Clamped so the semaphore always has between 1 and 256 slots, e.g. 0 becomes 1 and 1000
        // becomes 256.
        _parallelism = Math.Clamp(parallelism, 1, 256);
        // Cihazın self-signed sunucu sertifikasını denetlemeye çalışmak bütün aramayı boş döndürür.
        _handler = handler ?? new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
    }

    public static bool IsPrivate(IPAddress address)
    {
        // IPv6 addresses are never private here, so they never produce scan targets.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>Makineye bağlı özel IPv4 adresleri (link-local ve loopback hariç).</summary>
    public static IReadOnlyList<IPAddress> LocalPrivateAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
            .Where(IsPrivate)
            .Distinct()
            .ToList();

    /// <summary>
    /// Bulunan bu makinenin /24'ünden 1-254 arası adresler, bu makinenin kendisi hariç.
    /// </summary>
    public static IReadOnlyList<string> Targets(IEnumerable<IPAddress> local)
    {
        var subnets = local.Where(IsPrivate).ToList();
        // Kept in full dotted form so the machine's own addresses can be dropped from the
        // generated targets.
        var self = subnets.Select(a => a.ToString()).ToHashSet();
        return subnets
            .Select(a => a.GetAddressBytes())
            .Select(b => $"{b[0]}.{b[1]}.{b[2]}")
            .Distinct()
            .SelectMany(net => Enumerable.Range(1, 254).Select(i => $"{net}.{i}"))
            .Where(ip => !self.Contains(ip))
            .ToList();
    }

    public async Task<IReadOnlyList<PavoDiscoveredDevice>> ScanAsync(
        IEnumerable<IPAddress>? local = null, CancellationToken ct = default)
    {
        var targets = Targets(local ?? LocalPrivateAddresses());
        using var gate = new SemaphoreSlim(_parallelism);
        // The handler belongs to this instance and is reused across scans, so the client must not
        // dispose it. The timeout is infinite because each probe enforces its own timeouts through
        // linked tokens.
        using var http = new HttpClient(_handler, disposeHandler: false)
        { Timeout = Timeout.InfiniteTimeSpan };

        var results = await Task.WhenAll(targets.Select(async ip =>
        {
            // Waiting happens outside the try block, so Release runs only after a slot was
            // actually acquired.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { return await ProbeAsync(http, ip, ct).ConfigureAwait(false); }
            finally { gate.Release(); }
        })).ConfigureAwait(false);

        return results.Where(d => d is not null).Select(d => d!).OrderBy(d => d.Host, StringComparer.Ordinal).ToList();
    }

    private async Task<PavoDiscoveredDevice?> ProbeAsync(HttpClient http, string ip, CancellationToken ct)
    {
        // Linked to ct, so the connect step stops either on the caller's cancellation or after
        // _connectTimeout.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connect.CancelAfter(_connectTimeout);
        try
        {
            // The exception filter below turns a timeout into a miss only while ct is not
            // cancelled; a caller cancellation escapes and ends the whole scan.
            if (!await _portOpen(ip, PavoProtocol.SecurePort, connect.Token).ConfigureAwait(false))
                return null;
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException) && !ct.IsCancellationRequested)
        { return null; }

        var body = new JsonObject
        {
            ["TransactionHandle"] = new JsonObject
            {
                ["SerialNumber"] = "",
                ["Fingerprint"] = "LOKMO-CIHAZ-ARAMA",
                ["TransactionSequence"] = 1,
                ["TransactionDate"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff"),
            },
        };

        // A separate timeout covers both sending the request and reading the whole response body.
        using var ping = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ping.CancelAfter(_pingTimeout);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{ip}:{4567}/Ping")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            using var response = await http.SendAsync(request, ping.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ping.Token).ConfigureAwait(false);
            // A missing node or non-JSON text yields null or a JsonException, and both cases make
            // the probe return null.
            var serial = PavoProtocol.Str(JsonNode.Parse(text)?["TransactionHandle"]?["SerialNumber"]);
            if (serial is null) return null;
            // Seri normalize edilir; PAV ile başlamayan ya da boyu uymayan yanıt Pavo sayılmaz.
            var sn = PavoFiscalAdapter.NormalizeSerial(serial);
            return sn.StartsWith("PAV", StringComparison.Ordinal) && sn.Length is >= 6 and <= 32
                ? new PavoDiscoveredDevice(ip, PavoProtocol.SecurePort, sn)
                : null;
        }
        catch (Exception ex) when ((ex is HttpRequestException or JsonException or InvalidOperationException or OperationCanceledException) && !ct.IsCancellationRequested)
        { return null; }
    }

    private static async Task<bool> TcpOpenAsync(string ip, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(ip, port, ct).ConfigureAwait(false);
        // A refused or timed-out connect throws instead of returning false; ProbeAsync catches
        // that.
        return client.Connected;
    }
}
