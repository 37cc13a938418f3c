namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Decoded 16-bit PCM sound: interleaved samples, sample rate and channel count.</summary>
public sealed record PcmAudio(short[] Samples, int SampleRate, int Channels)
{
    public TimeSpan Duration => SampleRate <= 0 || Channels <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds((double)Samples.Length / Channels / SampleRate);
}
