namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// Session medya dosyaları için dosya uzantısı.
/// </summary>
public static class CustomerDisplayMediaFiles
{
    /// <summary>
    /// Medya MIME tipinden dosya uzantısını çözer. Tanınmayan bir tip
    /// varsayılan uzantıya düşer.
    /// </summary>
    public static string ExtensionFor(string contentType)
    {
        // A null type is treated as empty, and parameters after ';' (such as a charset) are
        // dropped, so "Image/PNG; q=1" still matches the png case.
        var type = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        // Literal cases are tried first; the guarded cases below only catch other spellings, and
        // anything unmatched falls to the default extension.
        return type switch
        {
            "video/mp4" => MediaTypeStrings.Mp4Extension(),
            "image/png" => MediaTypeStrings.PngExtension(),
            "image/jpeg" => MediaTypeStrings.JpegExtension(),
            "image/webp" => MediaTypeStrings.WebpExtension(),
            "image/gif" => MediaTypeStrings.GifExtension(),
            _ when type == MediaTypeStrings.ShortJpegType() || type == MediaTypeStrings.LongJpegType() => MediaTypeStrings.JpegExtension(),
            _ when type == MediaTypeStrings.OtherImageType() => MediaTypeStrings.OtherImageExtension(),
            _ => MediaTypeStrings.FallbackExtension(),
        };
    }
}
