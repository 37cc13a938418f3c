using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Bir fotoğrafın iki kopyası: QR menü için büyük JPEG (en çok 1600 px, 300 KB) ve kasa için
/// küçük görsel (en çok 64 KB; sunucunun ürün görseli sınırı).
/// </summary>
public sealed record ProductPhotoSet(
    byte[] Large, int LargeWidth, int LargeHeight,
    byte[] Small, int SmallWidth, int SmallHeight, string SmallContentType);

/// <summary>
/// Fotoğrafı EXIF yönüne göre döndürür, seçilen orana ortadan kırpar, şeffaflığı beyaz zemine
/// basar ve iki boyutta JPEG'e çevirir. Okunamayan veri null döner.
/// </summary>
public static class ProductPhotoProcessor
{
    public const int LargeEdge = 1600;
    public const int LargeMaxBytes = 300 * 1024;
    public const int SmallEdge = 320;
    public const int SmallMaxBytes = 64 * 1024;

    private static readonly int[] Qualities = [88, 80, 72, 64, 55, 45];

    /// <summary>
    /// <paramref name="largeEdge"/> caps the longer side of the large copy; null keeps the QR menu's
    /// 1600 px. Returns null when the bytes are no readable image or cannot be brought under the
    /// size caps.
    /// </summary>
    public static ProductPhotoSet? Process(byte[] raw, PhotoCrop crop, int? largeEdge = null)
    {
        if (Decode(raw) is not { } source) return null;
        var cropped = Flatten(CropCenter(source, crop == PhotoCrop.FourThree ? 4d / 3d : 1d));
        var large = Fit(cropped, largeEdge ?? LargeEdge, LargeMaxBytes);
        var small = Fit(cropped, SmallEdge, SmallMaxBytes);
        if (large is null || small is null) return null;
        return new ProductPhotoSet(large.Value.Bytes, large.Value.Width, large.Value.Height,
            small.Value.Bytes, small.Value.Width, small.Value.Height, "image/jpeg");
    }

    /// <summary>Decodes the bytes upright (EXIF orientation applied); null when they are no readable image.</summary>
    internal static BitmapSource? Decode(byte[] raw)
    {
        try
        {
            using var stream = new MemoryStream(raw, writable: false);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            return ApplyOrientation(frame, ReadOrientation(frame));
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>EXIF yönü (1-8); okunamazsa 1 (olduğu gibi).</summary>
    public static int ReadOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("/app1/ifd/{ushort=274}")
                && meta.GetQuery("/app1/ifd/{ushort=274}") is ushort value && value is >= 1 and <= 8)
                return value;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
        }
        return 1;
    }

    /// <summary>EXIF yönünü uygular: 2/4/5/7 aynalar, 3/6/8 döndürür; 1 olduğu gibi kalır.</summary>
    public static BitmapSource ApplyOrientation(BitmapSource source, int orientation)
    {
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(270) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(90) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (transform is null) return source;
        var result = new TransformedBitmap(source, transform);
        result.Freeze();
        return result;
    }

    public static byte[] EncodeJpeg(BitmapSource source, int quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static BitmapSource CropCenter(BitmapSource source, double ratio)
    {
        int w = source.PixelWidth, h = source.PixelHeight;
        int cw = w, ch = h;
        if ((double)w / h > ratio) cw = Math.Max(1, (int)Math.Round(h * ratio));
        else ch = Math.Max(1, (int)Math.Round(w / ratio));
        if (cw == w && ch == h) return source;
        var cropped = new CroppedBitmap(source, new Int32Rect((w - cw) / 2, (h - ch) / 2, cw, ch));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>Transparent pixels are drawn over white, since JPEG has no alpha.</summary>
    internal static BitmapSource Flatten(BitmapSource source)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var rect = new Rect(0, 0, source.PixelWidth, source.PixelHeight);
            dc.DrawRectangle(Brushes.White, null, rect);
            dc.DrawImage(source, rect);
        }
        var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Shrinks (never enlarges) to the edge, then lowers the JPEG quality and, if still too large,
    /// the size step by step until the bytes fit.
    /// </summary>
    internal static (byte[] Bytes, int Width, int Height)? Fit(BitmapSource source, int edge, int maxBytes)
    {
        var scale = Math.Min(1d, (double)edge / Math.Max(source.PixelWidth, source.PixelHeight));
        for (var step = 0; step < 5; step++, scale *= 0.8)
        {
            var sized = Scale(source, scale);
            foreach (var quality in Qualities)
            {
                var bytes = EncodeJpeg(sized, quality);
                if (bytes.Length <= maxBytes) return (bytes, sized.PixelWidth, sized.PixelHeight);
            }
        }
        return null;
    }

    private static BitmapSource Scale(BitmapSource source, double scale)
    {
        if (scale >= 1d) return source;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }
}
