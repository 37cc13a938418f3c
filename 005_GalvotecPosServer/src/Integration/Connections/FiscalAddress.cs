namespace Galvotec.Pos.Server.Integration.Connections;

/// <summary>The network address of a fiscal device as the settings page sends it.</summary>
public static class FiscalAddress
{
    /// <summary>
    /// A blank host means no network address; otherwise the host must be a host name or an IP
    /// address, and a given port must lie in 1–65535.
    /// </summary>
    public static bool TryParse(string? host, int? port, out (string? Host, int? Port) address)
    {
        address = default;
        var h = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        if (h is not null && Uri.CheckHostName(h) == UriHostNameType.Unknown) return false;
        if (port is { } p && (p < 1 || p > 65535)) return false;
        address = (h, Normalize(port));
        return true;
    }

    /// <summary>A port outside 1–65535 reads as none.</summary>
    public static int? Normalize(int? port) => port is >= 1 and <= 65535 ? port : null;
}
