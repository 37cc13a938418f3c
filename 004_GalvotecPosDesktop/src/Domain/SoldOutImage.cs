/*
 * Makes a dimmed grayscale copy of a product image. The picture is converted to one byte per pixel
 * and each byte is scaled by the brightness factor. A new frozen bitmap at the source DPI is built
 * from the result. If the image is empty or the conversion throws, it returns null.
 */
using System.Windows.Media.Imaging;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Tükenen ürünün görselini gri tonlu, soluk bir kopyaya çevirir.
/// </summary>
public static class SoldOutImage
{
    public const double Brightness = 0.62;

    public static BitmapSource? From(BitmapSource source, double brightness)
    {
        try
        {
            var gray = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Gray8, null, 0);
            var w = gray.PixelWidth;
            var h = gray.PixelHeight;
            if (w <= 0 || h <= 0) return null;

            // In Gray8 each pixel is one byte, so a row's stride equals its width in pixels.
            var stride = w;
            var pixels = new byte[stride * h];
            gray.CopyPixels(pixels, stride, 0);
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)Math.Round(pixels[i] * brightness);

            var result = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
                System.Windows.Media.PixelFormats.Gray8, null, pixels, stride);
            // Freezing makes the bitmap read-only, so other threads can use it.
            result.Freeze();
            return result;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
