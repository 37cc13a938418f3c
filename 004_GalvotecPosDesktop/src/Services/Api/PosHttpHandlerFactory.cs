/*
 * Creates the HTTP handlers the client uses to reach the POS server. The main handler pins TLS to
 * a stored certificate thumbprint when one is set, and a separate short-lived probe client records
 * the thumbprint the server presents.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Galvotec.Pos.Contracts.Http;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services.Api;

public static class PosHttpHandlerFactory
{
    public static SocketsHttpHandler Create(ISettingsStore settings)
    {
        // The validation callback reads the current settings on every handshake, so a new pin
        // applies to new connections, and pooled ones are recycled within ten minutes.
        return new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                    Accepts(settings.Current.CertificateSha256, cert, errors)
            }
        };
    }

    internal static bool Accepts(string? pinnedThumbprint, X509Certificate? cert, SslPolicyErrors errors)
    {
        if (cert is null)
            return false;

        if (string.IsNullOrWhiteSpace(pinnedThumbprint))
            return errors == SslPolicyErrors.None;

        // With a pin set, only the SHA-256 match decides and policy errors are not consulted, so a
        // self-signed server certificate passes if its hash matches.
        return string.Equals(
            PosHttp.ComputeSha256(cert),
            PosHttp.Normalize(pinnedThumbprint),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Klient „one-shot" (probe) z przechwytywaniem odcisku certyfikatu TLS serwera.
    /// </summary>
    public static (HttpClient Client, Func<string?> Endpoint) CreateProbe(TimeSpan timeout)
    {
        string? captured = null;

        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = timeout,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // Accepts any presented certificate and stores its hash; the Endpoint function
                    // returns null until a handshake has happened.
                    if (cert is not null)
                        captured = PosHttp.ComputeSha256(cert);
                    return cert is not null;
                }
            }
        };

        var client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = timeout
        };

        return (client, () => captured);
    }
}
