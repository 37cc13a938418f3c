using System.Net;
using System.Net.Sockets;

namespace Galvotec.Pos.Delivery.Security;

/// <summary>
/// IP izin listesi (CIDR). Liste boşsa her adrese izin verilir (<see cref="IsEmpty"/>);
/// doluysa yalnız listedeki aralıklarla eşleşen adreslere.
/// </summary>
public sealed class IpAllowList {
    /// <summary>
    /// Network bytes are kept unmasked; PrefixMatches compares only the prefix bits, so host bits
    /// set in an entry have no effect.
    /// </summary>
    private readonly List<(byte[] Network, int PrefixLength, AddressFamily Family)> _ranges = new();

    public IpAllowList(IEnumerable<string>? cidrs) {
        if (cidrs is null) return;
        foreach (string? raw in cidrs) {
            string? c = raw?.Trim();
            if (string.IsNullOrEmpty(c)) continue;
            _ranges.Add(Parse(c));
        }
    }

    /// <summary>Tanımlı aralık yoksa <c>true</c>; bu durumda <see cref="IsAllowed"/> her adres için <c>true</c> döner.</summary>
    public bool IsEmpty => _ranges.Count == 0;

    /// <summary>Liste <see cref="IsEmpty"/> ise veya adres eşleşiyorsa <c>true</c>. Eşleşmezse erişim reddedilir.</summary>
    public bool IsAllowed(IPAddress? address) {
        // A null list, or one holding only blank entries, is empty and so allows every address.
        if (IsEmpty) return true;
        if (address is null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        byte[] bytes = address.GetAddressBytes();
        foreach ((byte[] network, int prefix, AddressFamily family) in _ranges) {
            // Ranges of the other family are skipped, so an IPv6 address never matches an IPv4
            // range.
            if (family != address.AddressFamily) continue;
            if (PrefixMatches(bytes, network, prefix)) return true;
        }
        return false;
    }

    private static (byte[] Network, int PrefixLength, AddressFamily Family) Parse(string cidr) {
        int slash = cidr.IndexOf('/');
        string ipText = slash < 0 ? cidr : cidr[..slash];
        if (!IPAddress.TryParse(ipText, out IPAddress? ip)) throw new FormatException("Geçersiz IP/CIDR: " + cidr);
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        int max = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        // A bare address means a single host, /32 or /128. A text or empty suffix after the slash
        // makes int.Parse throw FormatException.
        int prefix = slash < 0 ? max : int.Parse(cidr[(slash + 1)..], System.Globalization.CultureInfo.InvariantCulture);
        if (prefix < 0 || prefix > max) throw new FormatException("Geçersiz önek: " + cidr);
        return (ip.GetAddressBytes(), prefix, ip.AddressFamily);
    }

    private static bool PrefixMatches(byte[] addr, byte[] net, int prefix) {
        int full = prefix / 8;
        for (int i = 0; i < full; i++) if (addr[i] != net[i]) return false;
        int rem = prefix % 8;
        if (rem == 0) return true;
        byte mask = (byte)(0xFF << (8 - rem));
        return (addr[full] & mask) == (net[full] & mask);
    }
}
