using System.Windows.Media.Imaging;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Kasa ürün görseli: sunucu PNG/JPEG/WEBP ve en çok 64 KB kabul eder. Sığan dosya olduğu gibi
/// gider; sığmayan küçültülüp JPEG'e çevrilir.
/// </summary>
public static class ProductImageShrinker
{
    public const int MaxBytes = ProductPhotoProcessor.SmallMaxBytes;

    public sealed record ShrunkImage(byte[] Bytes, string ContentType);

    /// <summary>Baştaki baytlardan tanınan görselin içerik türü; görsel değilse null.</summary>
    public static string? Sniff(byte[] raw) => CustomerDisplayMediaPreparer.Detect(raw) switch
    {
        CustomerDisplayMediaPreparer.ImageFormat.Png => "image/png",
        CustomerDisplayMediaPreparer.ImageFormat.Jpeg => "image/jpeg",
        CustomerDisplayMediaPreparer.ImageFormat.WebP => "image/webp",
        CustomerDisplayMediaPreparer.ImageFormat.Gif => "image/gif",
        CustomerDisplayMediaPreparer.ImageFormat.Bmp => "image/bmp",
        CustomerDisplayMediaPreparer.ImageFormat.Tiff => "image/tiff",
        CustomerDisplayMediaPreparer.ImageFormat.Heif => "image/heif",
        _ => null,
    };

    /// <summary>
    /// A PNG, JPEG or WEBP file already within 64 KB is sent unchanged; anything else is re-encoded.
    /// Null when the bytes cannot be read or cannot be brought under the limit.
    /// </summary>
    public static ShrunkImage? Shrink(byte[] raw)
    {
        var type = Sniff(raw);
        if (type is null) return null;
        if (raw.Length <= MaxBytes && type is "image/png" or "image/jpeg" or "image/webp")
            return new ShrunkImage(raw, type);
        if (ProductPhotoProcessor.Decode(raw) is not { } source) return null;
        var fit = ProductPhotoProcessor.Fit(ProductPhotoProcessor.Flatten(source), ProductPhotoProcessor.SmallEdge, MaxBytes);
        return fit is null ? null : new ShrunkImage(fit.Value.Bytes, "image/jpeg");
    }

    /// <summary>Görseli en uzun kenarı en çok maxEdge olacak biçimde açar; boş ya da okunamazsa null.</summary>
    public static BitmapSource? Load(byte[]? bytes, int maxEdge)
    {
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            var scale = Math.Min(1d, (double)maxEdge / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource image = scale >= 1d
                ? frame
                : new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
