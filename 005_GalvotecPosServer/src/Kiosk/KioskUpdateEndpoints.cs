using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Galvotec.Pos.Server.Kiosk;

/// <summary>
/// Kiosk otomatik güncellemesinin sunucu uçları.
/// </summary>
public static class KioskUpdateEndpoints
{
    /// <summary>Manifest ucu.</summary>
    public const string ManifestSegment = "/kiosk/manifest";

    /// <summary>Dosya ucu tek segment; dosya adı içinde <c>/</c> OLAMAZ.</summary>
    public const string FileSegment = "/kiosk/dosya";

    /// <summary>Manifesti imzalayan ECDSA imzası, Base64.</summary>
    public const string SignatureHeader = "X-Lokmo-Imza";

    /// <summary>
    /// <paramref name="group"/>'a manifest ve dosya uçlarını ekler.
    /// <para>
    /// <paramref name="package"/>, HANGİ paketin dosyalarının çıktığını sağlar. <paramref name="signingCertificate"/> imzalama anahtarı;
    /// <c>null</c> → paket var ama imzalanamıyor → manifest ucu <see cref="Results.Problem"/> (503).
    /// </para>
    /// </summary>
    public static void MapKioskUpdate(
        this RouteGroupBuilder group,
        Func<HttpContext, KioskPackage> package,
        Func<HttpContext, X509Certificate2?> signingCertificate,
        Func<string?>? serverVersion = null)
    {
        group.MapGet(ManifestSegment, (HttpContext http) =>
        {
            // A null certificate and a certificate without an ECDSA private key both end here as
            // null; the key is disposed per request.
            using var key = signingCertificate(http)?.GetECDsaPrivateKey();
            if (key is null)
                return Results.Problem(
                    detail: "İmzalama anahtarı yok — kiosk güncellemesi bu sunucuda çalışmıyor.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);

            // The signature covers these exact bytes, so the same array must be sent unchanged or
            // client verification fails.
            var body = package(http).ManifestJson(serverVersion?.Invoke());
            http.Response.Headers[SignatureHeader] = Convert.ToBase64String(
                key.SignData(body, HashAlgorithmName.SHA256));

            // Keeps each response's manifest and signature header fresh together.
            http.Response.Headers.CacheControl = "no-store";
            return Results.Bytes(body, "application/json");
        });

        group.MapGet(FileSegment + "/{ad}", (HttpContext http, string ad) =>
        {
            // Invalid names are rejected before the package is resolved and answer 404 like a
            // missing file.
            var file = KioskPackage.IsValidName(ad) ? package(http).Find(ad) : null;
            if (file is null)
                return Results.NotFound();

            // Manifesti gösterdiklerimizle önbelleğe yanlış başka bir şey OTURMASIN.
            http.Response.Headers.CacheControl = "no-store";
            return Results.Bytes(file.Content, "application/octet-stream");
        });
    }

    /// <summary>
    /// Manifest gövdesinin imzasını <paramref name="certificate"/>'in açık anahtarıyla doğrular.
    /// </summary>
    public static bool Verify(X509Certificate2 certificate, byte[] body, string signatureBase64)
    {
        // Uses the default signature format of SignData, so both sides must keep the same one.
        using var key = certificate.GetECDsaPublicKey();
        // An ECDSA-less certificate yields false, but a malformed Base64 signature throws
        // FormatException instead of returning false.
        return key is not null && key.VerifyData(body, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
    }
}
