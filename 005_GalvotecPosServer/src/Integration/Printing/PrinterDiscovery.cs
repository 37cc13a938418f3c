using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Galvotec.Pos.Printing.Discovery;

/// <summary>A printer installed in Windows: its name and the port it prints to.</summary>
public sealed record WindowsPrinterInfo(string Name, string? Port);

/// <summary>The printers Windows has installed (read from the spooler's registry); none elsewhere.</summary>
public static class WindowsPrinterCatalog
{
    public static IReadOnlyList<WindowsPrinterInfo> List()
    {
        if (!OperatingSystem.IsWindows()) return [];
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
        if (root is null) return [];
        return root.GetSubKeyNames()
            .Select(name =>
            {
                using var key = root.OpenSubKey(name);
                return new WindowsPrinterInfo(name, key?.GetValue("Port") as string);
            })
            .ToList();
    }
}

/// <summary>How found printers are judged: virtual printers, the IP in a port name, private addresses.</summary>
public static partial class PrinterDiscoveryRules
{
    private static readonly string[] VirtualNames = ["pdf", "xps", "onenote", "fax", "print to"];
    private static readonly string[] VirtualPorts = ["portprompt:", "nul:", "file:", "xps", "shrfax:"];

    /// <summary>Software printers (PDF, XPS, OneNote, fax) that print no paper.</summary>
    public static bool IsVirtual(WindowsPrinterInfo printer)
        => VirtualNames.Any(v => printer.Name.Contains(v, StringComparison.OrdinalIgnoreCase))
           || (printer.Port is { } port && VirtualPorts.Any(v => port.StartsWith(v, StringComparison.OrdinalIgnoreCase)));

    /// <summary>The IPv4 address in a TCP/IP port name ("IP_192.168.1.50", "192.168.1.50:9100"); null otherwise.</summary>
    public static string? IpInPort(string? port)
    {
        if (string.IsNullOrWhiteSpace(port)) return null;
        var match = Ipv4().Match(port);
        return match.Success && IPAddress.TryParse(match.Value, out _) ? match.Value : null;
    }

    /// <summary>10/8, 172.16/12 and 192.168/16 addresses.</summary>
    public static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    [GeneratedRegex(@"\b(\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex Ipv4();
}

/// <summary>Finds network printers: hosts of this machine's private /24 networks answering on the raw print port 9100.</summary>
public sealed class NetworkPrinterScanner(TimeSpan? connectTimeout = null, int parallelism = 64)
{
    public const int RawPort = 9100;
    private readonly TimeSpan _timeout = connectTimeout ?? TimeSpan.FromMilliseconds(400);

    public async Task<IReadOnlyList<string>> ScanAsync(IEnumerable<IPAddress>? local, CancellationToken ct)
    {
        var addresses = (local ?? LocalAddresses()).Where(PrinterDiscoveryRules.IsPrivate).ToList();
        var self = addresses.Select(a => a.ToString()).ToHashSet();
        var targets = addresses
            .Select(a => a.GetAddressBytes())
            .Select(b => $"{b[0]}.{b[1]}.{b[2]}")
            .Distinct()
            .SelectMany(net => Enumerable.Range(1, 254).Select(i => $"{net}.{i}"))
            .Where(ip => !self.Contains(ip))
            .ToList();
        using var gate = new SemaphoreSlim(Math.Clamp(parallelism, 1, 256));
        var found = await Task.WhenAll(targets.Select(async ip =>
        {
            await gate.WaitAsync(ct);
            try { return await OpenAsync(ip, ct) ? ip : null; }
            finally { gate.Release(); }
        }));
        return found.Where(ip => ip is not null).Select(ip => ip!).OrderBy(ip => ip, StringComparer.Ordinal).ToList();
    }

    private async Task<bool> OpenAsync(string ip, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_timeout);
        try
        {
            await client.ConnectAsync(ip, RawPort, limit.Token);
            return true;
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private static IEnumerable<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address));
}
