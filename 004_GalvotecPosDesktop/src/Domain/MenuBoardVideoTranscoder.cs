using System.Diagnostics;
using System.Globalization;

namespace Galvotec.Pos.Desktop.Domain;

/// <summary>Outcome of a transcode: the new file and its size, or why there is none.</summary>
public sealed record VideoTranscodeResult(string? Path, string? Error, int Width, int Height, bool Trimmed);

/// <summary>
/// Reads and re-encodes menu board videos with ffprobe/ffmpeg installed beside the program or on
/// the PATH. Without them a video cannot be analysed (Probe gives null) or converted.
/// </summary>
public static class MenuBoardVideoTranscoder
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static VideoProbe? Probe(string path)
    {
        var output = Run("ffprobe", $"-v error -show_entries format=duration:stream=codec_type,codec_name,width,height,avg_frame_rate:stream_tags=rotate -of default=nw=1 \"{path}\"", CancellationToken.None, null);
        if (output is null) return null;
        double seconds = 0, fps = 0;
        int width = 0, height = 0, rotation = 0;
        bool h264 = false, audio = false, video = false;
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (key, value) = line.Split('=', 2) is [var k, var v] ? (k, v) : (line, string.Empty);
            switch (key)
            {
                case "codec_type" when value == "audio": audio = true; break;
                case "codec_type" when value == "video": video = true; break;
                case "codec_name" when value == "h264": h264 = true; break;
                case "width" when width == 0: int.TryParse(value, Inv, out width); break;
                case "height" when height == 0: int.TryParse(value, Inv, out height); break;
                case "TAG:rotate": int.TryParse(value, Inv, out rotation); break;
                case "duration": double.TryParse(value, NumberStyles.Float, Inv, out seconds); break;
                case "avg_frame_rate" when fps == 0 && value.Split('/') is [var n, var d]
                    && double.TryParse(n, Inv, out var num) && double.TryParse(d, Inv, out var den) && den > 0:
                    fps = num / den;
                    break;
            }
        }

        return video ? new VideoProbe(seconds, width, height, rotation, h264, audio, new FileInfo(path).Length, fps) : null;
    }

    /// <summary>Re-encodes to H.264 within the box, bit rate and length given; the aspect ratio is kept.</summary>
    public static VideoTranscodeResult Transcode(string source, string target, int maxWidth, int maxHeight, int kbps, int maxSeconds,
        IProgress<double>? progress, CancellationToken ct)
    {
        var probe = Probe(source);
        var args = $"-y -i \"{source}\" -t {maxSeconds} -vf \"scale='min({maxWidth},iw)':'min({maxHeight},ih)':force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2\" "
            + $"-c:v libx264 -preset veryfast -b:v {kbps}k -maxrate {kbps}k -bufsize {kbps * 2}k -c:a aac -b:a 128k -movflags +faststart \"{target}\"";
        if (Run("ffmpeg", args, ct, progress) is null || !File.Exists(target))
            return new VideoTranscodeResult(null, "Video dönüştürülemedi (ffmpeg bulunamadı ya da hata verdi).", 0, 0, false);
        var result = Probe(target);
        return new VideoTranscodeResult(target, null, result?.Width ?? 0, result?.Height ?? 0, (probe?.Seconds ?? 0) > maxSeconds);
    }

    private static string? Run(string tool, string arguments, CancellationToken ct, IProgress<double>? progress)
    {
        var local = Path.Combine(AppContext.BaseDirectory, tool + ".exe");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(File.Exists(local) ? local : tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null) return null;
            var error = process.StandardError.ReadToEndAsync(ct);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExitAsync(ct).GetAwaiter().GetResult();
            _ = error;
            progress?.Report(1.0);
            return process.ExitCode == 0 ? output : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or OperationCanceledException)
        {
            return null;
        }
    }
}
