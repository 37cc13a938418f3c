/*
 * Turns a chosen file into media for the menu board, as bytes, as a file path, or as an error
 * result. The path overload checks size limits before reading content. Images are then read into
 * memory and run through CustomerDisplayMediaPreparer with the Photo profile. Videos stay on disk:
 * PrepareVideo probes them, passes a fitting file through by path, and transcodes the rest into a
 * temporary file; when probing fails, CheckVideoFile scans the bytes instead. IO and access errors
 * at file reads become error results, and every error result is built by Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Galvotec.Pos.Contracts.CustomerDisplay;

namespace Galvotec.Pos.Desktop.Domain;

using baa;

/// <summary>
/// Förbereder material för matsedelstavlan: bilder får samma nedskalning/komprimering
/// som konsumentskärmen (återanvänder CustomerDisplayMediaPreparer); video skickas orörd när den
/// redan passar profilen (H.264, högst 1280x720, cirka 30 s, 3000 kbit/s), annars transkodas den.
/// </summary>
public static class MenuBoardMediaPreparer
{
    /// <summary>Under detta bitrate skickas filen orörd i originalkvalitet.</summary>
    public const int PassThroughMaxKbps = 3000;
    /// <summary>Övre gräns för källvideons storlek.</summary>
    public const long MaxSourceVideoBytes = 2147483648L;
    public static readonly CustomerDisplayMediaPreparer.ImageProfile Photo = new(82, 1048576L, true);
    public static BoardPreparedMedia Prepare(string path, bool video) =>
        Prepare(path, video, null, CancellationToken.None);
    public static BoardPreparedMedia Prepare(string path, bool video, IProgress<double>? progress, CancellationToken ct)
    {
        string name;
        long length;
        name = Path.GetFileName(path);
        try
        {
            // Only the length is read here, so a missing or unreadable file is reported before any
            // limit check.
            length = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Failed(name, gaz.Sl() + name);
        }

        if (video && length > MaxSourceVideoBytes)
        {
            return Failed(name, gaz.aCG());
        }

        // Images above 40 MiB (41943040 bytes) are refused before loading; videos are held to
        // MaxSourceVideoBytes, which is 2 GiB.
        if (!video && length > 41943040L)
        {
            return Failed(name, gaz.Yy());
        }

        if (video)
        {
            return PrepareVideo(path, name, progress, ct);
        }
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Failed(name, gaz.Sl() + name);
        }

        return Prepare(bytes, name, video);
    }

    public static BoardPreparedMedia Prepare(byte[] bytes, string name, bool video)
    {
        MediaPrepareResult mediaPrepareResult;
        PreparedMedia media;
        // The path overload routes videos to PrepareVideo, so this branch runs only when a caller
        // passes bytes directly. The whole buffer is searched for codec tags, and a file that has
        // HEVC tags but no avc1 tag is refused.
        if (video)
        {
            if (!CustomerDisplayMediaPreparer.LooksLikeMp4(bytes))
            {
                return Failed(name, gaz.YX());
            }

            ReadOnlySpan<byte> span = bytes.AsSpan();
            if ((span.IndexOf("hvc1"u8) >= 0 || span.IndexOf("hev1"u8) >= 0) && span.IndexOf("avc1"u8) < 0)
            {
                return Failed(name, gaz.aCg());
            }

            return new BoardPreparedMedia(bytes, CustomerDisplayMediaPreparer.NameWith(name, gaz.uo(), gaz.YY()), gaz.uk(), null);
        }

        // Images are bounded to 1920 by 1920, and the result must still be at most 5 MiB (5242880
        // bytes).
        mediaPrepareResult = CustomerDisplayMediaPreparer.Prepare(CustomerDisplayMediaKind.Image, bytes, name, 1920, 1920, Photo);
        media = mediaPrepareResult.Media;
        if (media == null)
        {
            return Failed(name, mediaPrepareResult.Error ?? gaz.aCH());
        }

        if (media.Bytes.Length > 5242880)
        {
            return Failed(name, gaz.aCh());
        }

        return new BoardPreparedMedia(media.Bytes, media.FileName, media.ContentType, null)
        {
            Note = media.Note
        };
    }

    /// <summary>
    /// Filled by the static constructor at the end of the class and compared against ignoring case.
    /// </summary>
    private static readonly string[] DirectVideoExtensions;

    /// <summary>
    /// The check does not depend on orientation: the longer side must be at most 1280 and the
    /// shorter side at most 720, so a 720x1280 portrait clip passes just like 1280x720. Duration
    /// gets 0.4 s of slack over 30 s, and the file must be at most 100 MiB. For example, a
    /// 1920x1080 H.264 clip fails on 1920 &gt; 1280 and is transcoded.
    /// </summary>
    public static bool FitsProfile(VideoProbe p, string path) =>
        p.IsH264 && DirectVideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
        && Math.Max(p.Width, p.Height) <= 1280 && Math.Min(p.Width, p.Height) <= 720
        && p.Seconds <= 30.4 && p.AverageKbps <= PassThroughMaxKbps
        && new FileInfo(path).Length <= 104857600L;

    private static BoardPreparedMedia PrepareVideo(string path, string name, IProgress<double>? progress, CancellationToken ct)
    {
        // A null probe means the video could not be analysed. In that case files over 100 MiB are
        // refused, and smaller ones get the byte scan in CheckVideoFile.
        VideoProbe videoProbe = MenuBoardVideoTranscoder.Probe(path);
        if (videoProbe == null)
        {
            if (new FileInfo(path).Length > 104857600L)
            {
                return Failed(name, gaz.aCI());
            }

            return CheckVideoFile(path, name);
        }

        if (FitsProfile(videoProbe, path))
        {
            return new BoardPreparedMedia(null, CustomerDisplayMediaPreparer.NameWith(name, gaz.uo(), gaz.YY()), gaz.uk(), null)
            {
                Path = path
            };
        }

        string directory = Path.Combine(Path.GetTempPath(), gaz.aCi(), gaz.aCJ());
        Directory.CreateDirectory(directory);
        // A new GUID in each name keeps repeated or concurrent runs from writing to the same file.
        string target = Path.Combine(directory, gaz.aCj() + Guid.NewGuid().ToString(gaz.VK()) + gaz.uo());
        VideoTranscodeResult videoTranscodeResult = MenuBoardVideoTranscoder.Transcode(
            path, target, 1280, 720, 2500, 30, progress, ct);
        // A null Path marks a failed transcode; its Error is reported, or a default text if Error
        // is null.
        if (videoTranscodeResult.Path == null)
        {
            return Failed(name, videoTranscodeResult.Error ?? gaz.aCK());
        }

        var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(gaz.SN());
        // For example, an output of 3145728 bytes gives sizeMb 3.0.
        double sizeMb = new FileInfo(videoTranscodeResult.Path).Length / 1024d / 1024d;
        string note = $"{gaz.aCk()}{videoProbe.Width}{gaz.uY()}{videoProbe.Height}{gaz.Ul()}{videoTranscodeResult.Width}{gaz.uY()}{videoTranscodeResult.Height}{gaz.aCL()}{sizeMb.ToString(gaz.Ym(), cultureInfo)}{gaz.aCl()}";
        if (videoTranscodeResult.Trimmed)
        {
            note += $"{gaz.aCM()}{30}{gaz.aCm()}";
        }

        // IsTemporary tells this transcoded copy apart from a source file that is passed through
        // unchanged.
        return new BoardPreparedMedia(null, CustomerDisplayMediaPreparer.NameWith(name, gaz.uo(), gaz.YY()), gaz.uk(), null)
        {
            Path = videoTranscodeResult.Path,
            IsTemporary = true,
            Note = note + gaz.QF()
        };
    }

    /// <summary>
    /// Används när videon inte kunde analyseras: granskar filens innehåll i stället;
    /// en HEVC-ström utan H.264 avvisas.
    /// </summary>
    public static BoardPreparedMedia CheckVideoFile(string path, string name)
    {
        try
        {
            using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
            byte[] header = new byte[12];
            // A file shorter than 12 bytes, or without an MP4 header, is refused before any
            // scanning.
            if (fileStream.ReadAtLeast(header, 12, throwOnEndOfStream: false) < 12 || !CustomerDisplayMediaPreparer.LooksLikeMp4(header))
            {
                return Failed(name, gaz.YX());
            }

            fileStream.Position = 0L;
            bool hasAvc = false;
            bool hasHevc = false;
            byte[] buffer = new byte[1048576];
            int carry = 0;
            int read;
            // Reads the file in 1 MiB chunks and searches the carried bytes plus each new read.
            // The loop stops as soon as avc1 is found, because only HEVC without H.264 is refused.
            while ((read = fileStream.Read(buffer, carry, buffer.Length - carry)) > 0)
            {
                ReadOnlySpan<byte> span = buffer.AsSpan(0, carry + read);
                hasAvc |= span.IndexOf("avc1"u8) >= 0;
                hasHevc |= span.IndexOf("hvc1"u8) >= 0 || span.IndexOf("hev1"u8) >= 0;
                if (hasAvc)
                {
                    break;
                }

                // Keeping the last three bytes lets a four-byte tag that is split across chunks
                // still be found. For example, a chunk ending in "xav" copies those bytes to the
                // front, and a next read that adds "c1" yields "xavc1".
                carry = Math.Min(3, span.Length);
                span[^carry..].CopyTo(buffer);
            }

            if (hasHevc && !hasAvc)
            {
                return Failed(name, gaz.aCg());
            }

            return new BoardPreparedMedia(null, CustomerDisplayMediaPreparer.NameWith(name, gaz.uo(), gaz.YY()), gaz.uk(), null)
            {
                Path = path
            };
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Failed(name, gaz.Sl() + name);
        }
    }

    private static BoardPreparedMedia Failed(string name, string error)
    {
        // Error results carry no bytes and keep the original name rather than a renamed one.
        return new BoardPreparedMedia(null, name, gaz.pX(), error);
    }

    static MenuBoardMediaPreparer()
    {
        DirectVideoExtensions = new string[]
        {
            gaz.uo(),
            gaz.aCN()
        };
    }
}
