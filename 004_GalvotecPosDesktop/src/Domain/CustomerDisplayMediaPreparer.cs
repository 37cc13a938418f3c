/*
 * Turns a raw customer-display upload into output bytes, a generated file name, a MIME type and an
 * optional note, with no disk or network access. Prepare sends videos to a size and container
 * check and every other kind to PrepareBitmap. That path detects the format from the leading
 * bytes, probes size and orientation from a lightweight frame, then either returns the input as is
 * or decodes, rotates, resizes and re-encodes it. Re-encoding tries PNG first when alpha must be
 * kept, then steps down through scales and JPEG qualities until the output fits the byte budget.
 * Decode errors of the exception types it recognizes come back as Fail messages.
 */
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvotec.Pos.Contracts.CustomerDisplay;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>
/// Not hazırlanmış müşteri ekranı görselinin baytları ve sistemce üretilen dosya adı/MIME.
/// </summary>
public sealed record PreparedMedia(byte[] Bytes, string FileName, string ContentType, string? Note);

/// <summary>
/// Hazırlama sonucu; Media yalnızca Error boşken anlamlıdır.
/// </summary>
public sealed record MediaPrepareResult(PreparedMedia? Media, string? Error)
{
    /// <summary>
    /// A success carries Media with a null Error and a failure carries only Error, so callers can
    /// test either field to tell the two apart.
    /// </summary>
    public static MediaPrepareResult Ok(PreparedMedia media) => new(media, null);

    public static MediaPrepareResult Fail(string error) => new(null, error);
}

/// <summary>
/// Müşteri ekranı görsel/logo yükleme akışının saf hazırlayıcısı: magic-byte
/// doğrulama, önkodda sınırlandırma (EXIF yönü), küçültme, PNG/JPEG yeniden
/// kodlama (EXIF/meta taşımaz) ve sistemce üretilen dosya adı. Hiçbir IO veya
/// endpoint çağrısı yapmaz — test edilebilirlik ve tek sorumluluk için.
/// </summary>
public static class CustomerDisplayMediaPreparer
{
    /// <summary>Ham yükleme üst sınırı (çözümlenmeden önce akıştan okunan).</summary>
    public const int MaxRawImageBytes = 40 * 1024 * 1024;

    /// <summary>Çözünürlük bombasına karşı piksel üst sınırı.</summary>
    public const long MaxPixels = 120_000_000;

    /// <summary>Ekran-uyumlu varsayılan dikdörtgen.</summary>
    public const int DefaultBoxWidth = 1920;
    /// <summary>
    /// The defaults apply per axis whenever the caller passes 0 or a negative box size.
    /// </summary>
    public const int DefaultBoxHeight = 1080;
    /// <summary>
    /// A caller-supplied box is clamped to these caps, so a requested width of 5000 becomes 3840.
    /// </summary>
    public const int MaxBoxWidth = 3840;
    public const int MaxBoxHeight = 2160;

    /// <summary>
    /// Logos always fit inside a square of this side, and any box arguments are ignored.
    /// </summary>
    public const int LogoSide = 512;

    /// <summary>
    /// JPEG qualities used when no profile is given, tried from highest to lowest at each scale;
    /// the first output under the byte limit wins.
    /// </summary>
    private static readonly int[] _qualities = new[] { 90, 84, 78, 70, 60, 50 };

    /// <summary>
    /// Extra shrink factors applied after fitting to the box; 1.00 means no further shrink, and the
    /// logo PNG retry skips it.
    /// </summary>
    private static readonly double[] _scales = new[] { 1.00, 0.85, 0.70, 0.55, 0.40 };

    /// <summary>Dışarıdan verilen görsel profili; yoksa varsayılan davranış kullanılır.</summary>
    public sealed record ImageProfile(
        int JpegQuality,
        long KeepOriginalMaxBytes,
        bool OpaquePngToJpeg);

    /// <summary>
    /// Heif stands for every brand HasImageBrand accepts, AVIF included.
    /// </summary>
    public enum ImageFormat { Unknown, Png, Jpeg, WebP, Gif, Bmp, Tiff, Heif }

    /// <summary>Dosyanın baştaki baytlarından (magic) biçimi saptar.</summary>
    public static ImageFormat Detect(ReadOnlySpan<byte> b) =>
        b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            ? ImageFormat.Png
            : b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF
                ? ImageFormat.Jpeg
                : b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
                    && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P'
                    ? ImageFormat.WebP
                    : b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8'
                        ? ImageFormat.Gif
                        : b.Length >= 2 && b[0] == 'B' && b[1] == 'M'
                            ? ImageFormat.Bmp
                            : b.Length >= 4 && ((b[0] == 'I' && b[1] == 'I' && b[2] == 42 && b[3] == 0)
                                || (b[0] == 'M' && b[1] == 'M' && b[2] == 0 && b[3] == 42))
                                ? ImageFormat.Tiff
                                : b.Length >= 12 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p'
                                    && HasImageBrand(b.Slice(8, 4))
                                    ? ImageFormat.Heif
                                    : ImageFormat.Unknown;

    /// <summary>
    /// Compares the 4-byte major brand that follows "ftyp". Detect and LooksLikeMp4 share it with
    /// opposite outcomes, so an ftyp file is either Heif or MP4-like, never both.
    /// </summary>
    private static bool HasImageBrand(ReadOnlySpan<byte> brand)
    {
        // Only the major brand is examined; compatible brands further into the box are not, so a
        // file whose major brand is not listed here counts as video.
        foreach (var candidate in new[] { "heic", "heix", "hevc", "hevx", "heim", "heis", "hevm", "hevs", "avif", "avis" })
        {
            // ASCII yields exactly 4 bytes per candidate, matching the 4-byte slice; SequenceEqual
            // also requires equal lengths.
            if (brand.SequenceEqual(System.Text.Encoding.ASCII.GetBytes(candidate)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>ftyp kutusu taşıyan ve görsel markası olmayan bir MP4/MOV konteynerı mı?</summary>
    public static bool LooksLikeMp4(ReadOnlySpan<byte> b) =>
        b.Length >= 12 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p'
        && !HasImageBrand(b.Slice(8, 4));

    /// <summary>
    /// Ham baytları doğrular; videoyu MP4 olarak kabul eder, logoda 512x512 içine
    /// sığan PNG, görselde kutuya sığdırılan PNG/JPEG üretir. Logo PNG'si büyükse
    /// küçültülür; görsel sınırı aşarsa beyaz zemin üzerine JPEG olarak sıkıştırılır.
    /// </summary>
    public static MediaPrepareResult Prepare(
        CustomerDisplayMediaKind kind,
        byte[] input,
        string fileName,
        int boxWidth = 0,
        int boxHeight = 0,
        ImageProfile? profile = null)
    {
        // This check runs before dispatch, so it covers videos too, and it guarantees the 12-byte
        // headers that Detect and LooksLikeMp4 index into.
        if (input.Length < 16)
        {
            return MediaPrepareResult.Fail("Dosya çok küçük veya geçersiz.");
        }

        // Every kind except Video takes the bitmap path; only Logo switches on the logo limits,
        // and any other kind is fitted to the box.
        return kind switch
        {
            CustomerDisplayMediaKind.Video => PrepareVideo(input, fileName), 
            _ => PrepareBitmap(kind == CustomerDisplayMediaKind.Logo, input, fileName, boxWidth, boxHeight, profile)
        };
    }

    private static MediaPrepareResult PrepareVideo(byte[] input, string fileName)
    {
        // Videos have their own 50 MB cap, separate from MaxRawImageBytes.
        if (input.Length > 50L * 1024 * 1024) return MediaPrepareResult.Fail("Video en fazla 50 MB olabilir.");
        // Any ftyp container whose major brand is not an image brand passes this check.
        if (!LooksLikeMp4(input)) return MediaPrepareResult.Fail("Dosya bir MP4 videosu değil.");
        var data = input.AsSpan();
        // The whole file is scanned for these four-character codes. It is rejected only when an
        // HEVC sample-entry code and hvcC appear and avc1 appears nowhere, so a file that also
        // contains avc1 passes.
        if ((data.IndexOf("hvc1"u8) >= 0 || data.IndexOf("hev1"u8) >= 0)
            && data.IndexOf("hvcC"u8) >= 0 && data.IndexOf("avc1"u8) < 0)
        {
            return MediaPrepareResult.Fail("Videonun video kodlaması WebView video desteği dışında kald. (HEVC/hvc1).");
        }

        // Video bytes are returned unchanged; only the name is normalized to a .mp4 extension.
        return MediaPrepareResult.Ok(new PreparedMedia(input, NameWith(fileName, ".mp4", "video"), "video/mp4", null));
    }

    private static MediaPrepareResult PrepareBitmap(
        bool logo, byte[] input, string fileName, int boxWidth, int boxHeight, ImageProfile? profile = null)
    {
        // The raw size cap is enforced before any decoder sees the bytes.
        if (input.Length > MaxRawImageBytes)
        {
            return MediaPrepareResult.Fail("Görsel dosyası en fazla 40 MB olabilir.");
        }

        var format = Detect(input);
        if (format == ImageFormat.Unknown)
        {
            return MediaPrepareResult.Fail("Yalnızca PNG, JPEG, WebP, GIF, BMP, TIFF veya HEIC/HEIF/AVIF görsel kabul edilir.");
        }

        // With boxWidth 5000 and boxHeight 0, the limits become (3840, 1080); a logo gets (512,
        // 512) whatever the arguments are.
        var (maxWidth, maxHeight) = logo
            ? (LogoSide, LogoSide)
            : (boxWidth > 0 ? Math.Min(boxWidth, MaxBoxWidth) : DefaultBoxWidth,
               boxHeight > 0 ? Math.Min(boxHeight, MaxBoxHeight) : DefaultBoxHeight);
        // Serves both as the threshold for keeping the original and as the re-encode target: 2 MB
        // for logos, 5 MB for images.
        long maxBytes = logo ? 2L * 1024 * 1024 : 5L * 1024 * 1024;
        var label = logo ? "Logo" : "Görsel";

        int pixelWidth, pixelHeight, orientation;
        var hasAlpha = false;
        try
        {
            // DelayCreation with no caching lets the dimensions and metadata be read without a
            // full decode; the frame is only used inside this block, before the stream is
            // disposed.
            using (var stream = new MemoryStream(input, writable: false))
            {
                var frame = BitmapFrame.Create(
                    stream,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                pixelWidth = frame.PixelWidth;
                pixelHeight = frame.PixelHeight;
                // Later steps treat the value 1 as upright, and every other value triggers
                // rotation and a re-encode.
                orientation = ProductPhotoProcessor.ReadOrientation(frame);
                // Alpha is probed only for PNG, because hasAlpha matters only for the
                // opaque-PNG-to-JPEG decision.
                if (format == ImageFormat.Png)
                {
                    hasAlpha = HasTransparency(frame);
                }
            }
        }
        catch (Exception ex) when (IsGdiImageException(ex))
        {
            return MediaPrepareResult.Fail(FriendlyImageDecodeError(format));
        }

        // A frame that reports a zero size counts as a decode failure, as a thrown decoder error
        // does.
        if (pixelWidth < 1 || pixelHeight < 1)
        {
            return MediaPrepareResult.Fail(FriendlyImageDecodeError(format));
        }

        // The long multiplication avoids int overflow; for example, 20000x10000 is 200,000,000
        // pixels and is rejected.
        if ((long)pixelWidth * pixelHeight > MaxPixels)
        {
            return MediaPrepareResult.Fail($"Görsel çözünürlüğü çok büyük: {pixelWidth}x{pixelHeight} (en fazla 120.000.000 piksel).");
        }

        // Orientations 5 to 8 swap the axes, so fitting uses the rotated size.
        var transposed = orientation is >= 5 and <= 8;
        var orientedWidth = transposed ? pixelHeight : pixelWidth;
        var orientedHeight = transposed ? pixelWidth : pixelHeight;
        // fit is capped at 1, so images are never enlarged. A 4000x3000 image in a 1920x1080 box
        // gets min(0.48, 0.36) = 0.36, which gives 1440x1080.
        var fit = Math.Min(1.0, Math.Min(
            (double)maxWidth / orientedWidth,
            (double)maxHeight / orientedHeight));
        var targetWidth = Math.Max(1, (int)Math.Round(orientedWidth * fit));
        var targetHeight = Math.Max(1, (int)Math.Round(orientedHeight * fit));
        var webSafeSource = format is ImageFormat.Png or ImageFormat.Jpeg;
        // Only PNG or JPEG input can pass through as is, and logos additionally require PNG.
        var canKeepOriginal = logo ? format == ImageFormat.Png : webSafeSource;
        var opaquePngToJpeg =
            profile is not null && profile.OpaquePngToJpeg && format == ImageFormat.Png && !hasAlpha;
        // A profile can lower the pass-through threshold but never raise it above maxBytes.
        var keepOriginalMaxBytes = profile is null
            ? maxBytes
            : Math.Min(maxBytes, profile.KeepOriginalMaxBytes);

        // Pass-through needs all of the following: an allowed format, no rotation, no downscale, a
        // size within the threshold, and no forced JPEG conversion. The original bytes are then
        // returned untouched.
        if (canKeepOriginal && orientation == 1 && fit >= 1 && input.Length <= keepOriginalMaxBytes && !opaquePngToJpeg)
        {
            // The extension comes from the detected format, not from the uploaded name.
            var kind = format == ImageFormat.Png ? ".png" : ".jpg";
            var fallback = logo ? "logo" : "customer-photo";
            return MediaPrepareResult.Ok(new PreparedMedia(
                input,
                NameWith(fileName, kind, fallback),
                format == ImageFormat.Png ? "image/png" : "image/jpeg",
                null));
        }

        BitmapSource sourceImage;
        try
        {
            // OnLoad decodes all pixels during EndInit, so the stream is not read afterwards, and
            // Freeze makes the bitmap immutable.
            var decoding = new BitmapImage();
            decoding.BeginInit();
            decoding.CacheOption = BitmapCacheOption.OnLoad;
            decoding.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            decoding.StreamSource = new MemoryStream(input, writable: false);
            // The decoder works before rotation, so the raw width is scaled and the height follows
            // the aspect ratio. With raw 3000x4000 at orientation 6, fit is 0.36 and the decode
            // width is 1080; rotation then yields 1440x1080.
            if (fit < 1)
            {
                decoding.DecodePixelWidth = Math.Max(1, (int)Math.Round(pixelWidth * fit));
            }
            decoding.EndInit();
            decoding.Freeze();

            // Rotation is delegated to ProductPhotoProcessor only when the image is not upright.
            sourceImage = orientation == 1 ? decoding : ProductPhotoProcessor.ApplyOrientation(decoding, orientation);
        }
        catch (Exception ex) when (IsGdiImageException(ex))
        {
            return MediaPrepareResult.Fail(FriendlyImageDecodeError(format));
        }

        // Logos always take the PNG route; PNG sources keep PNG unless the profile forces opaque
        // ones to JPEG.
        var preserveAlphaAsPng = logo || (format == ImageFormat.Png && !opaquePngToJpeg);
        byte[]? encoded = null;
        // The output defaults to JPEG and is switched to PNG only when a PNG encode fits.
        string outputContentType = "image/jpeg";
        var outputExtension = ".jpg";
        if (preserveAlphaAsPng)
        {
            var png = EncodePng(sourceImage);
            if (png.Length <= maxBytes)
            {
                encoded = png;
                outputContentType = "image/png";
                outputExtension = ".png";
            }
            else if (logo)
            {
                // Logos retry PNG at 0.85 down to 0.40 of their size. They never fall back to
                // JPEG, so if every attempt exceeds 2 MB the call fails below.
                foreach (var scale in _scales.Skip(1))
                {
                    var candidate = EncodePng(Resize(sourceImage, scale));
                    if (candidate.Length <= maxBytes)
                    {
                        encoded = candidate;
                        outputContentType = "image/png";
                        outputExtension = ".png";
                        break;
                    }
                }
            }
        }

        // Non-logo images reach here when the source is not PNG, when an opaque PNG is forced to
        // JPEG, or when the PNG encode exceeded the limit.
        if (encoded is null && !logo)
        {
            // The image is flattened once, so transparent areas become white in the JPEG and every
            // scale starts from the same opaque source.
            var flat = Flatten(sourceImage);
            // A profile gives five steps below its quality; for example, 80 gives 80, 74, 68, 58
            // and 48.
            var qualities = profile is null
                ? _qualities
                : new[]
                {
                    profile.JpegQuality,
                    profile.JpegQuality - 6,
                    profile.JpegQuality - 12,
                    profile.JpegQuality - 22,
                    profile.JpegQuality - 32,
                };
            // Scale is the outer loop, so every quality is tried at full size before the image
            // shrinks; the worst case is 5 scales times 6 qualities = 30 encodes.
            foreach (var scale in _scales)
            {
                // At scale 1 the flattened bitmap is reused without a transform.
                var candidate = scale >= 1 ? flat : Resize(flat, scale);
                foreach (var quality in qualities)
                {
                    var jpeg = EncodeJpeg(candidate, quality);
                    if (jpeg.Length <= maxBytes)
                    {
                        encoded = jpeg;
                        break;
                    }
                }

                if (encoded is not null)
                {
                    break;
                }
            }
        }

        if (encoded is null)
        {
            // The limit is shown in whole megabytes: 2 for logos, 5 for images.
            return MediaPrepareResult.Fail(
                $"{label} kaliteyi zorlayarak en fazla {maxBytes / 1024 / 1024} MB'a sıkıştırılabildi; daha küçük bir dosya seçin.");
        }

        var outputNotes = new List<string>();
        // Non-web formats get a conversion note. For PNG turned into JPEG, the note tells a forced
        // conversion apart from a size overflow.
        if (!webSafeSource)
        {
            outputNotes.Add($"{FriendlyFormat(format)} dosyası {outputExtension.TrimStart('.').ToUpperInvariant()} biçimine dönüştürüldü");
        }
        else if (outputContentType == "image/jpeg" && format == ImageFormat.Png)
        {
            outputNotes.Add(opaquePngToJpeg
                ? "düz (şeffaflıksız) PNG boyut için JPEG'e dönüştürüldü"
                : "PNG boyutu aşıldığı için JPEG'e dönüştürüldü");
        }
        // The downscale note compares the oriented size with the target. Without a downscale, a
        // re-encode note is added only when the input exceeded maxBytes and no note exists yet.
        if (fit < 1)
        {
            outputNotes.Add($"{orientedWidth}x{orientedHeight} kutuya sığacak şekilde {targetWidth}x{targetHeight} olarak küçültüldü");
        }
        else if (encoded.Length != input.Length && outputNotes.Count == 0 && input.Length > maxBytes)
        {
            outputNotes.Add("dosya boyutu aşıldığı için yeniden kodlandı");
        }
        // Any rotated output means the original upload was replaced, and the note says so.
        if (orientation != 1)
        {
            outputNotes.Add("ekran yönü EXIF bilgisine göre düzeltildi; özgün büyük dosya yüklenmedi");
        }

        // Notes are joined with "; ", the first letter is capitalized and a period is added; the
        // note stays null when there is nothing to report.
        return MediaPrepareResult.Ok(new PreparedMedia(
            encoded,
            NameWith(fileName, outputExtension, logo ? "logo" : "customer-photo"),
            outputContentType,
            outputNotes.Count == 0 ? null : CapitalizeFirst(string.Join("; ", outputNotes)) + "."));
    }

    /// <summary>
    /// Kaynak alfa kanallı bir piksel biçimindeyse ya da paletinde şeffaf renk
    /// varsa true döner; palet okunamazsa şeffaf kabul edilir.
    /// </summary>
    private static bool HasTransparency(BitmapSource source)
    {
        // Only the listed alpha-bearing pixel formats count outright; for all other formats the
        // answer comes from the palette.
        var format = source.Format;
        if (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 ||
            format == PixelFormats.Rgba64 || format == PixelFormats.Prgba64 ||
            format == PixelFormats.Rgba128Float || format == PixelFormats.Prgba128Float)
        {
            return true;
        }

        try
        {
            var palette = source.Palette;
            // A null palette, as with non-indexed formats, means opaque.
            return palette?.Colors.Any(c => c.A < 255) == true;
        }
        catch (Exception ex) when (IsGdiImageException(ex))
        {
            // An unreadable palette is treated as transparent, which keeps the PNG from being
            // forced to JPEG.
            return true;
        }
    }

    /// <summary>
    /// Only these exception types are turned into friendly failures; any other exception propagates
    /// to the caller.
    /// </summary>
    private static bool IsGdiImageException(Exception ex) =>
        ex is NotSupportedException or FileFormatException or ArgumentException
            or InvalidOperationException or IOException or OverflowException
            or System.Runtime.InteropServices.COMException;

    /// <summary>
    /// WebP and Heif get format-specific advice because their decoding depends on codecs installed
    /// on the system.
    /// </summary>
    private static string FriendlyImageDecodeError(ImageFormat format) => format switch
    {
        ImageFormat.WebP => "WebP görsel çözülemedi. Windows WebP görüntü uzantısı eksik olabilir; JPEG/PNG olarak dışa aktarıp tekrar deneyin.",
        ImageFormat.Heif => "HEIC/HEIF/AVIF dosya .NET görsel çözücüleri tarafından okunamıyor. Fotoğrafı JPEG/PNG/WebP olarak dışa aktarıp tekrar deneyin.",
        _ => "Görsel çözülemedi. Dosya bozuk olabilir; JPEG/PNG/WebP gibi farklı bir biçimde tekrar deneyin.",
    };

    private static string FriendlyFormat(ImageFormat format) => format switch
    {
        ImageFormat.WebP => "WebP",
        ImageFormat.Gif => "Animasyonlu/GIF",
        ImageFormat.Bmp => "BMP",
        ImageFormat.Tiff => "TIFF",
        ImageFormat.Heif => "HEIC/HEIF/AVIF",
        ImageFormat.Png => "PNG",
        _ => "Görsel",
    };

    /// <summary>
    /// An empty string is returned unchanged.
    /// </summary>
    private static string CapitalizeFirst(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>
    /// Keeps only the base name of any path, drops its extension, trims it, falls back when it is
    /// empty, caps it at 70 characters, then appends the new extension. For example, "photos/ My
    /// Photo .HEIC" with ".jpg" becomes "My Photo.jpg".
    /// </summary>
    public static string NameWith(string? fileName, string extension, string fallback)
    {
        var baseName = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName ?? string.Empty));
        baseName = baseName.Trim();
        if (baseName.Length == 0)
        {
            baseName = fallback;
        }
        if (baseName.Length > 70)
        {
            baseName = baseName[..70];
        }
        return baseName + extension;
    }

    /// <summary>
    /// The scale is relative to the given source, not to the original upload; the result is frozen
    /// so it can be encoded directly.
    /// </summary>
    private static BitmapSource Resize(BitmapSource source, double scale)
    {
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// Writes a single-frame PNG into memory and returns its bytes.
    /// </summary>
    private static byte[] EncodePng(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// JPEG encoding is delegated to ProductPhotoProcessor so both processors share one encoder.
    /// </summary>
    private static byte[] EncodeJpeg(BitmapSource source, int quality)
    {
        return ProductPhotoProcessor.EncodeJpeg(source, quality);
    }

    /// <summary>
    /// Şeffaf pikselleri beyaz zemin üzerine harmanlayıp tamamen opak bir
    /// Bgra32 kaynak üretir.
    /// </summary>
    private static BitmapSource Flatten(BitmapSource source)
    {
        // Bgra32 gives 4 bytes per pixel in B, G, R, A order, so the stride is exactly width*4
        // with no padding.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        converted.CopyPixels(pixels, stride, 0);

        // Fully opaque pixels are skipped, and every other pixel is blended toward white.
        for (var index = 0; index < pixels.Length; index += 4)
        {
            var alpha = pixels[index + 3];
            if (alpha == 255)
            {
                continue;
            }

            // The blend is c*a + 255*(255-a), divided by 255 with integer division; with alpha 128
            // and a channel value of 0 it gives 127.
            pixels[index] = (byte)((pixels[index] * alpha + 255 * (255 - alpha)) / 255);
            pixels[index + 1] = (byte)((pixels[index + 1] * alpha + 255 * (255 - alpha)) / 255);
            pixels[index + 2] = (byte)((pixels[index + 2] * alpha + 255 * (255 - alpha)) / 255);
            pixels[index + 3] = 255;
        }

        // The rebuilt bitmap uses 96 DPI and the same Bgra32 layout, with alpha now 255
        // everywhere.
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }
}
