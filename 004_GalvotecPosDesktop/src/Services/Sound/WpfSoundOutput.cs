using System.Media;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Plays WAV clips with the system sound player and MP3 files with the WPF media player.</summary>
public sealed class WpfSoundOutput : ISoundOutput
{
    public void Play(SoundClip clip, int volume, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return;
        if (clip.Pcm is not null)
        {
            using var stream = new MemoryStream(clip.WavBytes(volume));
            using var player = new SoundPlayer(stream);
            // Stop ends PlaySync early when the alarm is muted or acknowledged.
            using var stop = ct.Register(player.Stop);
            player.PlaySync();
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || clip.FilePath is null) return;
        // The media player lives on the UI thread; this worker waits for the clip's length.
        var media = dispatcher.Invoke(() =>
        {
            var p = new MediaPlayer { Volume = Math.Clamp(volume, 0, 100) / 100.0 };
            p.Open(new Uri(clip.FilePath, UriKind.Absolute));
            p.Play();
            return p;
        });
        ct.WaitHandle.WaitOne(clip.Duration);
        dispatcher.Invoke(() =>
        {
            media.Stop();
            media.Close();
        });
    }
}
