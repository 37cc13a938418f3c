using Galvotec.Pos.Core.Common;

namespace Galvotec.Pos.Server.Infrastructure;

/// <summary>
/// Product thumbnails on disk, one file per product id, served by a same-origin route:
/// GET /api/images/{uuid}?v={hash}.
/// </summary>
public static class ProductImages
{
    /// <summary>
    /// 65,536 bytes, applied to the decoded payload, not to the base64 text.
    /// </summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// The order also sets which file Find returns if more than one extension is present.
    /// </summary>
    private static readonly (string ContentType, string Ext)[] Magic =
    {
        ("image/png", "png"), ("image/jpeg", "jpg"), ("image/webp", "webp"),
    };

    /// <summary>Stores the (already size-guarded) payload, drops other extensions of the same
    /// uuid (type switch without orphans), and returns the relative URL.</summary>
    public static string Save(string dataDirectory, Guid productId, string contentType, string base64)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new DomainException("cfg_image_invalid"); }
        // Empty payloads are rejected as well as oversized ones.
        if (bytes.Length > MaxBytes || bytes.Length == 0)
            throw new DomainException("cfg_image_invalid");
        var m = Magic.FirstOrDefault(t => t.ContentType == contentType);
        // A default tuple has a null Ext, so an unlisted content type is rejected here.
        if (m.Ext == null || !MagicMatches(m.ContentType, bytes))
            throw new DomainException("cfg_image_invalid");
        var dir = ImagesDirectory(dataDirectory);
        // Removes any stored file under another extension before writing, so at most one file
        // remains per product.
        Delete(dataDirectory, productId);
        File.WriteAllBytes(Path.Combine(dir, $"{productId}.{m.Ext}"), bytes);
        // The query value is the first 10 hex characters of SHA-256 in lower case, so it changes
        // whenever the content changes.
        return $"/api/images/{productId}?v={Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 10).ToLowerInvariant()}";
    }

    /// <summary>The stored file + its content type, or null when the product has no image.</summary>
    public static (string Path, string ContentType)? Find(string dataDirectory, Guid productId)
    {
        var dir = ImagesDirectory(dataDirectory);
        foreach (var (contentType, ext) in Magic)
        {
            var file = Path.Combine(dir, $"{productId}.{ext}");
            if (File.Exists(file)) return (file, contentType);
        }
        return null;
    }

    public static void Delete(string dataDirectory, Guid productId)
    {
        foreach (var (_, ext) in Magic)
        {
            var file = Path.Combine(ImagesDirectory(dataDirectory), $"{productId}.{ext}");
            if (File.Exists(file)) File.Delete(file);
        }
    }

    private static string ImagesDirectory(string dataDirectory)
    {
        var dir = Path.Combine(dataDirectory, Constants.ServerPathSegment, Constants.ImageDirectoryName);
        // Called on every lookup, so the directory is created on demand and File.Exists never sees
        // a missing folder.
        Directory.CreateDirectory(dir);
        return dir;
    }

    // magic bytes per format (the declared content type may lie)
    private static bool MagicMatches(string contentType, byte[] b) => contentType switch
    {
        "image/png" => b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47,
        "image/jpeg" => b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF,
        "image/webp" => b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P',
        _ => false,
    };
}
