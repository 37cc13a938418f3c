using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Menü ekranına yüklenen videonun küçük resmi: videonun ortasından (en geç 1. saniyeden) bir kare, en çok 640 px JPEG.</summary>
public static class MenuBoardVideoPoster
{
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Runs on the UI thread (MediaPlayer needs a dispatcher); a video that cannot be read throws InvalidOperationException.</summary>
    public static async Task<byte[]> GrabAsync(string path)
    {
        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaOpened += (_, _) => opened.TrySetResult();
        player.MediaFailed += (_, e) => opened.TrySetException(new InvalidOperationException("Video açılamadı.", e.ErrorException));
        player.Open(new Uri(Path.GetFullPath(path)));
        try
        {
            if (await Task.WhenAny(opened.Task, Task.Delay(OpenTimeout)) != opened.Task)
                throw new InvalidOperationException("Video zamanında açılamadı.");
            await opened.Task;
            player.Pause();
            var half = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds / 2 : 0;
            player.Position = TimeSpan.FromSeconds(Math.Min(1, half));
            // Scrubbing decodes the frame asynchronously; a short wait lets it land before drawing.
            await Task.Delay(300);

            int width = player.NaturalVideoWidth, height = player.NaturalVideoHeight;
            if (width < 1 || height < 1) throw new InvalidOperationException("Videoda görüntü yok.");
            var scale = Math.Min(1d, 640d / Math.Max(width, height));
            int w = Math.Max(1, (int)Math.Round(width * scale)), h = Math.Max(1, (int)Math.Round(height * scale));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) dc.DrawVideo(player, new Rect(0, 0, w, h));
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return ProductPhotoProcessor.EncodeJpeg(bitmap, 80);
        }
        finally
        {
            player.Close();
        }
    }
}
