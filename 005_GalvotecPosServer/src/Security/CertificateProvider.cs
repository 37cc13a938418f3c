/*
 * Loads or creates the self-signed TLS server certificate and caches it for the life of the
 * process. GetOrCreate reads the PFX and its protected password from the certs folder, and keeps
 * that certificate while it has more than 30 days left. Otherwise it calls Create and writes both
 * files back. Create builds an ECDSA P-256 certificate whose alternative names cover the host
 * name, localhost, loopback and the private IPv4 addresses of active interfaces. Thumbprint stays
 * null until GetOrCreate has set the cached certificate.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Galvotec.Pos.Contracts.Http;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Server.Security;

/// <summary>
///     Self-signed server certificate (ECDSA P-256), generated on first start and stored in DataDir\certs.
///     Clients pin the certificate by SHA-256 thumbprint; the certificate is not in the trusted chain store.
///     The PFX password is stored protected by the key store.
/// </summary>
public sealed class CertificateProvider
{
    private readonly string _certsDirectory;
    private readonly ILogger<CertificateProvider> _logger;
    /// <summary>
    /// Set by the first GetOrCreate and returned as-is afterwards, so changes to the files on disk
    /// take effect only in a new instance.
    /// </summary>
    private X509Certificate2? _certificate;

    public CertificateProvider(string dataDirectory, ILogger<CertificateProvider> logger)
    {
        _certsDirectory = Path.Combine(dataDirectory, "certs");
        _logger = logger;
    }

    /// <summary>Persist the private key on Windows; on other platforms keep it in memory only.</summary>
    private static X509KeyStorageFlags KeyFlags => OperatingSystem.IsWindows() ? X509KeyStorageFlags.PersistKeySet : X509KeyStorageFlags.EphemeralKeySet;

    /// <summary>SHA-256 of the certificate DER — the pin clients store and verify on every connection.</summary>
    public string? Thumbprint => _certificate is null ? null : PosHttp.ComputeSha256(_certificate);

    public X509Certificate2 GetOrCreate()
    {
        if (_certificate is not null)
        {
            return _certificate;
        }

        Directory.CreateDirectory(_certsDirectory);
        string pfxPath = Path.Combine(_certsDirectory, "galvotec-pos.pfx");
        string secretPath = Path.Combine(_certsDirectory, "galvotec-pos.pfx.protected");
        // Both files must exist to reuse the stored certificate; if either is missing, a new pair
        // is generated and overwrites whichever file was present.
        if (File.Exists(pfxPath) && File.Exists(secretPath))
        {
            string storedPassword = KeyStore.UnprotectString(File.ReadAllText(secretPath));
            _certificate = X509CertificateLoader.LoadPkcs12FromFile(pfxPath, storedPassword, KeyFlags);
            // NotAfter is compared in local time: a certificate expiring in 20 days fails this
            // check and is regenerated, one expiring in 60 days is kept.
            if (_certificate.NotAfter > DateTime.Now.AddDays(30))
            {
                return _certificate;
            }

            _logger.LogWarning("LAN server certificate expires soon; regenerating. Clients must re-pair against the new thumbprint.");
        }

        (X509Certificate2 certificate, byte[] pfx, string password) = Create(Dns.GetHostName());
        // Existing files are overwritten, and the PFX is written before its password.
        File.WriteAllBytes(pfxPath, pfx);
        File.WriteAllText(secretPath, KeyStore.ProtectString(password));
        _certificate = certificate;
        // The null-forgiving operator holds because _certificate was assigned on the line above.
        _logger.LogInformation("Generated LAN server certificate (self-signed, ECDSA P-256). Thumbprint: {Thumbprint}", Thumbprint!);
        return _certificate;
    }

    /// <summary>Generates a fresh self-signed certificate and exports it as a password-protected PFX. Nothing is persisted.</summary>
    public static (X509Certificate2 Certificate, byte[] Pfx, string Password) Create(string hostName)
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The host name goes unescaped into the subject distinguished name.
        CertificateRequest request = new("CN=Galvotec POS LAN server (" + hostName + ")", key, HashAlgorithmName.SHA256);
        // Marks the certificate as not a CA and restricts the key, through critical key usage, to
        // digital signatures.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        SubjectAlternativeNameBuilder names = new();
        names.AddDnsName(hostName);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (IPAddress address in LocalIPv4Addresses())
        {
            names.AddIpAddress(address);
        }

        request.CertificateExtensions.Add(names.Build(critical: false));

        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // 24 random bytes encode to a 32-character Base64 password.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        byte[] pfx = certificate.Export(X509ContentType.Pfx, password);

        return (X509CertificateLoader.LoadPkcs12(pfx, password, KeyFlags), pfx, password);
    }

    private static IEnumerable<IPAddress> LocalIPv4Addresses()
    {
        try
        {
            // ToList runs the query inside the try, so enumeration failures reach the catch.
            // Distinct drops an address reported by more than one interface.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && NetworkAccess.IsPrivate(a))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // The certificate then names only the host, localhost and loopback.
            return [];
        }
    }
}
