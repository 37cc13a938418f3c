namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>Media types and the file extensions the customer display caches them under.</summary>
public static class MediaTypeStrings
{
    public static string Mp4Extension() => ".mp4";
    public static string PngExtension() => ".png";
    public static string JpegExtension() => ".jpg";
    public static string WebpExtension() => ".webp";
    public static string GifExtension() => ".gif";
    public static string ShortJpegType() => "image/jpg";
    public static string LongJpegType() => "image/pjpeg";
    public static string OtherImageType() => "image/bmp";
    public static string OtherImageExtension() => ".bmp";
    public static string FallbackExtension() => ".bin";
}
