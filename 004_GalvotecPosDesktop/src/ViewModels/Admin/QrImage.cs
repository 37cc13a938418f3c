using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Ekranda gösterilen QR kodu (eşleştirme, lisans, QR menü): siyah modüller, beyaz kenar boşluğu.</summary>
public static class QrImage
{
    /// <summary>Modül başına sabit piksel; metin QR'a sığmazsa null.</summary>
    public static BitmapSource? Render(string text, int pixelsPerModule = 8)
    {
        var matrix = Matrix(text);
        return matrix is null ? null : Draw(matrix, Math.Max(1, pixelsPerModule));
    }

    /// <summary>
    /// The module size is chosen so the code fits <paramref name="size"/> pixels, kept between
    /// <paramref name="minModule"/> and <paramref name="maxModule"/> pixels; null when the text does
    /// not fit a QR code.
    /// </summary>
    public static BitmapSource? RenderFitted(string text, int size, int minModule, int maxModule)
    {
        var matrix = Matrix(text);
        if (matrix is null) return null;
        return Draw(matrix, Math.Clamp(size / matrix.Count, minModule, maxModule));
    }

    /// <summary>Module rows including the quiet zone; null when the text is too long.</summary>
    private static List<System.Collections.BitArray>? Matrix(string text)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return data.ModuleMatrix;
        }
        catch (QRCoder.Exceptions.DataTooLongException)
        {
            return null;
        }
    }

    private static BitmapSource Draw(List<System.Collections.BitArray> matrix, int module)
    {
        var count = matrix.Count;
        var side = count * module;
        var pixels = new byte[side * side];
        for (var y = 0; y < side; y++)
        for (var x = 0; x < side; x++)
            pixels[y * side + x] = matrix[y / module][x / module] ? (byte)0 : (byte)255;
        var image = BitmapSource.Create(side, side, 96, 96, PixelFormats.Gray8, null, pixels, side);
        image.Freeze();
        return image;
    }
}
