using System;
using System.Linq;

namespace Galvotec.Pos.Contracts.Http;

public static class PosHttp
{
    /// <summary>
    /// Yerel bir servise bağlanırken kullanılır: servisin sertifikası beklenen
    /// parmak iziyle eşleşmiyorsa bağlantı asla kurulmaz.
    /// </summary>
    public static System.Net.Http.SocketsHttpHandler CreatePinnedHandler(string expectedSha256Hex)
    {
        // Rejected up front because an empty pin would normalize to an empty string that no
        // certificate hash can equal.
        if (string.IsNullOrWhiteSpace(expectedSha256Hex))
            throw new ArgumentException("Parmak izi boş olamaz.", nameof(expectedSha256Hex));
        // Normalized once so the callback compares uppercase hex only, e.g. "ab:cd ef" becomes
        // "ABCDEF".
        var expected = Normalize(expectedSha256Hex);
        // The callback replaces the default chain validation, so the pin match alone decides
        // acceptance.
        return new System.Net.Http.SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate is not null
                    && string.Equals(ComputeSha256(certificate), expected, StringComparison.Ordinal),
            },
        };
    }

    /// <summary>Sertifikanın ham verisinin SHA-256 özetini büyük harfli onaltılık metin olarak döndürür.</summary>
    public static string ComputeSha256(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>Büyük/küçük harf, iki nokta ve boşluk/ayraç farkını siler — karşılaştırmadan önce her zaman uygulanır.</summary>
    public static string Normalize(string thumbprint) =>
        new string(thumbprint.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
}
