using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>
/// Fiş/etiket logosu: nokta başına 1 bit (1 = siyah), satırlar bayta yuvarlanır, en yüksek bit en
/// soldaki noktadır — yazıcı kütüphanesinin MonoBitmap biçimi. Ayarlarda base64 saklanır.
/// </summary>
public sealed record MonoLogo(int Width, int Height, byte[] Data)
{
    public string Base64 => Convert.ToBase64String(Data);
}

/// <summary>Görsel dosyasını fiş logosuna çevirir ve logoyu önizleme görseline döker.</summary>
public static class LogoRasterizer
{
    /// <summary>Sunucunun kabul ettiği en büyük logo: 384 nokta genişlik, 240 nokta yükseklik.</summary>
    public const int MaxWidth = 384;
    public const int MaxHeight = 240;

    /// <summary>
    /// Reads the image, shrinks it (never enlarges) to fit 384×240 and keeps a dot black where its
    /// luminance is below half; transparent pixels count as white paper.
    /// </summary>
    public static MonoLogo FromFile(string path)
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(Path.GetFullPath(path));
        source.EndInit();
        source.Freeze();

        var scale = Math.Min(1d, Math.Min((double)MaxWidth / source.PixelWidth, (double)MaxHeight / source.PixelHeight));
        var width = Math.Max(8, (int)Math.Round(source.PixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
        BitmapSource sized = new TransformedBitmap(source,
            new ScaleTransform((double)width / source.PixelWidth, (double)height / source.PixelHeight));
        var bgra = new FormatConvertedBitmap(sized, PixelFormats.Bgra32, null, 0);
        width = bgra.PixelWidth;
        height = bgra.PixelHeight;

        var pixels = new byte[width * height * 4];
        bgra.CopyPixels(pixels, width * 4, 0);
        var bytesPerRow = (width + 7) / 8;
        var data = new byte[bytesPerRow * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var i = (y * width + x) * 4;
            var alpha = pixels[i + 3] / 255d;
            // Blended over white paper: a transparent pixel is white whatever its colour.
            var luminance = (0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2]) * alpha + 255 * (1 - alpha);
            if (luminance < 128) data[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
        }
        return new MonoLogo(width, height, data);
    }

    /// <summary>Logo önizlemesi; boyut ya da veri uyuşmazsa null.</summary>
    public static BitmapSource? ToImage(int width, int height, string? base64)
    {
        if (width < 1 || height < 1 || string.IsNullOrWhiteSpace(base64)) return null;
        byte[] data;
        try { data = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        var bytesPerRow = (width + 7) / 8;
        if (data.Length != bytesPerRow * height) return null;
        // In BlackWhite a set bit is white, so the ink bits are inverted for the preview.
        var img = BitmapSource.Create(width, height, 96, 96, PixelFormats.BlackWhite, null,
            data.Select(b => (byte)~b).ToArray(), bytesPerRow);
        img.Freeze();
        return img;
    }
}
