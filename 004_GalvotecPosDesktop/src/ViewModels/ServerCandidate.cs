using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Galvotec.Pos.Contracts.SystemInfo;
using Galvotec.Pos.Desktop.Services;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Listede tek satır olarak gösterilen sunucu: aynı sunucunun bütün adresleri birleşik.</summary>
public sealed record ServerCandidate(string Key, DiscoveredServer Primary, IReadOnlyList<string> Addresses, bool IsThisComputer)
{
    public string Url => Primary.Url;
    public ServerInfoDto Info => Primary.Info;
    public bool SetupRequired => Info.SetupRequired;
}

/// <summary>Keşif sonuçlarını sunucu kimliğine (yoksa adrese) göre birleştirir.</summary>
public static class DiscoveryResults
{
    public static IReadOnlyList<ServerCandidate> Merge(IEnumerable<DiscoveredServer> found) =>
        found
            .GroupBy(s => s.Info.ServerId?.ToString() ?? s.Url, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // https adresi varsa birincil odur; sırası bulunma sırasıdır.
                var primary = g.FirstOrDefault(s => s.Url.StartsWith("https", StringComparison.OrdinalIgnoreCase)) ?? g.First();
                var addresses = g.Select(s => s.Url).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return new ServerCandidate(g.Key, primary, addresses, addresses.Any(IsLocal));
            })
            .ToList();

    private static bool IsLocal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.IsLoopback) return true;
        return string.Equals(uri.Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(uri.Host, out var ip) && LocalAddresses().Contains(ip));
    }

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        try { return Dns.GetHostAddresses(Dns.GetHostName()); }
        catch (System.Net.Sockets.SocketException) { return []; }
    }
}
