using System.Globalization;
using System.Speech.Synthesis;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Speaks announcements with an installed Turkish Windows voice; unavailable when there is none.</summary>
public sealed class SpeechAnnouncer : ISpeechAnnouncer, IDisposable
{
    private readonly SpeechSynthesizer? _synth;

    public SpeechAnnouncer()
    {
        try
        {
            var synth = new SpeechSynthesizer();
            var voice = synth.GetInstalledVoices(CultureInfo.GetCultureInfo("tr-TR")).FirstOrDefault(v => v.Enabled);
            if (voice is null)
            {
                synth.Dispose();
                return;
            }

            synth.SelectVoice(voice.VoiceInfo.Name);
            synth.SetOutputToDefaultAudioDevice();
            _synth = synth;
            VoiceName = voice.VoiceInfo.Name;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException or ArgumentException)
        {
            _synth = null;
        }
    }

    public bool IsAvailable => _synth is not null;

    public string? VoiceName { get; }

    public void Speak(string text, int volume, CancellationToken ct)
    {
        if (_synth is null || ct.IsCancellationRequested) return;
        _synth.Volume = Math.Clamp(volume, 0, 100);
        var prompt = _synth.SpeakAsync(text);
        using var stop = ct.Register(() => _synth.SpeakAsyncCancel(prompt));
        // SpeakAsync returns at once; the worker waits until the prompt is done or cancelled.
        while (!prompt.IsCompleted && !ct.IsCancellationRequested)
        {
            ct.WaitHandle.WaitOne(50);
        }
    }

    public void Dispose() => _synth?.Dispose();
}
