using System;
using System.Security.Cryptography;

namespace Galvotec.Pos.Contracts.QrMenu;

/// <summary>
/// Shared QR menu route strings, so both ends of a round trip agree on them,
/// and the one sha256 helper used for publish bodies and images.
/// </summary>
public static class QrMenuRoutes
{
    /// <summary>
    /// Relative API paths; the per-product helpers below build on Products, so changing it moves
    /// them too.
    /// </summary>
    public const string Base = "/api/v1/qrmenu";
    public const string Status = "/api/v1/qrmenu/status";
    public const string Settings = "/api/v1/qrmenu/settings";
    public const string Logo = "/api/v1/qrmenu/logo";
    public const string Products = "/api/v1/qrmenu/products";
    public const string Tables = "/api/v1/qrmenu/tables";
    public const string Publish = "/api/v1/qrmenu/publish";
    /// <summary>Slug reservation check.</summary>
    public const string SlugCheck = "/api/v1/qrmenu/slug-check";
    /// <summary>
    /// Guid formats with the default "D" form, so the path segment is lower-case with hyphens.
    /// </summary>
    public static string Product(Guid id) => $"{Products}/{id}";
    public static string ProductImage(Guid id) => $"{Products}/{id}/image";
    public static string ProductSoldOut(Guid id) => $"{Products}/{id}/sold-out";

    // Cloud device endpoints.
    public const string CloudDevicePrefix = "/api/qrmenu/";
    /// <summary>
    /// The full path appends "/" and the body's sha256, as WithSha builds it.
    /// </summary>
    public const string CloudPublish = "/api/qrmenu/publish";       // + /{sha256}
    public const string CloudImages = "/api/qrmenu/images";         // + /{sha256}
    public const string CloudSlug = "/api/qrmenu/slug";
    public const string CloudStatus = "/api/qrmenu/status";

    // Public endpoints.
    public const string PublicMenu = "/api/public/menu";
    public const string PublicImages = "/api/public/images";

    // Builds "{prefix}/{sha}" for a body.
    public static string WithSha(string prefix, ReadOnlySpan<byte> body)
        => prefix + "/" + Sha256Hex(body);

    /// <summary>
    /// Lower-case hex sha256 of the body, shared by publish documents and image objects.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> body)
        => Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
}
