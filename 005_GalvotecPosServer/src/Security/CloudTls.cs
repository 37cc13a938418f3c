using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Security;

/// <summary>
/// The "CloudTls" section: which cloud addresses outbound clients may reach and, per client
/// name, the certificate pins (base64 SHA-256 of the server's public key) they must present.
/// Plain http is accepted only for this machine (a local stand-in).
/// </summary>
public sealed class CloudTlsOptions
{
    /// <summary>Hosts the cloud clients may reach; empty allows any https host.</summary>
    public List<string> AllowedHosts { get; set; } = [];

    /// <summary>Client name → accepted public-key pins; a name without pins uses plain validation.</summary>
    public Dictionary<string, List<string>> Pins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A client's pin policy: <see cref="Enabled"/> when it has pins, <see cref="Error"/> when they are malformed.</summary>
public sealed record CloudPinPolicy(bool Enabled, string? Error, IReadOnlyList<byte[]> Pins);

/// <summary>Counts the pin failures of the cloud clients and logs each one.</summary>
public sealed class CloudTlsMonitor(ILogger<CloudTlsMonitor> logger)
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _failures =
        new(StringComparer.OrdinalIgnoreCase);

    public void PinFailed(string name, string host)
    {
        var count = _failures.AddOrUpdate(name, 1, (_, n) => n + 1);
        logger.LogWarning("Cloud TLS pin mismatch for {Client} at {Host} ({Count} so far)", name, host, count);
    }
}

/// <summary>
/// Builds the primary handler of every outbound cloud client: certificate validation plus, where
/// configured, public-key pinning; and tells whether a configured cloud address may be used.
/// </summary>
public sealed class CloudTlsHandlerFactory(IOptionsMonitor<CloudTlsOptions> options, CloudTlsMonitor monitor)
{
    public bool IsAllowedUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttp) return uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        var hosts = options.CurrentValue.AllowedHosts;
        return hosts.Count == 0 || hosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase));
    }

    public CloudPinPolicy Policy(string name)
    {
        if (!options.CurrentValue.Pins.TryGetValue(name, out var pins) || pins.Count == 0)
            return new CloudPinPolicy(false, null, []);
        var parsed = new List<byte[]>();
        foreach (var pin in pins)
        {
            try { parsed.Add(Convert.FromBase64String(pin)); }
            catch (FormatException) { return new CloudPinPolicy(false, $"CloudTls:Pins:{name} has a malformed pin.", []); }
        }
        return new CloudPinPolicy(true, null, parsed);
    }

    public HttpMessageHandler Create(string name)
    {
        var policy = Policy(name);
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        if (!policy.Enabled && policy.Error is null) return handler;
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            // A malformed pin list refuses every connection rather than falling back to no pinning.
            if (errors != SslPolicyErrors.None || certificate is null || policy.Error is not null) return false;
            var key = SHA256.HashData(new X509Certificate2(certificate).PublicKey.ExportSubjectPublicKeyInfo());
            if (policy.Pins.Any(p => p.AsSpan().SequenceEqual(key))) return true;
            monitor.PinFailed(name, certificate.Subject);
            return false;
        };
        return handler;
    }
}
