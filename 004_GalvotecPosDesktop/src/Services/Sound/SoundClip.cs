namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// Çalınmaya hazır bir ses: bellekte çözülmüş PCM <b>ya da</b> diskteki bir mp3 dosyası.
/// </summary>
public sealed class SoundClip
{
    private byte[]? _wav;
    private readonly object _gate = new();
    /// <summary>
    /// Minus one marks no cached volume, so the first call always encodes.
    /// </summary>
    private int _wavVolume = -1;

    private SoundClip(SoundChannel channel, string name, bool isCustom, PcmAudio? pcm, string? filePath, TimeSpan duration)
    {
        Channel = channel;
        Name = name;
        IsCustom = isCustom;
        Pcm = pcm;
        FilePath = filePath;
        Duration = duration;
    }

    public SoundChannel Channel { get; }

    /// <summary>Ayarlar listesinde (<i>kullanıcı</i>) gösterilen ad.</summary>
    public string Name { get; }

    /// <summary>Kullanıcının eklediği ses mi?</summary>
    public bool IsCustom { get; }

    public PcmAudio? Pcm { get; }

    /// <summary>Mp3 ise yolu; PCM ise <c>null</c>.</summary>
    public string? FilePath { get; }

    public TimeSpan Duration { get; }

    /// <summary>Sesin dosya türü.</summary>
    public SoundFileKind Kind => Pcm is not null ? SoundFileKind.Wav : SoundFileKind.Mp3;

    /// <summary>Bellekteki <see cref="PcmAudio"/> sesten.</summary>
    public static SoundClip FromPcm(SoundChannel channel, string name, bool isCustom, PcmAudio pcm)
        => new(channel, name, isCustom, pcm, filePath: null, pcm.Duration);

    /// <summary>Diskteki mp3 dosyasından; her zaman kullanıcı sesidir.</summary>
    public static SoundClip FromMp3(SoundChannel channel, string name, string path, TimeSpan duration)
        => new(channel, name, isCustom: true, pcm: null, filePath: path, duration);

    /// <summary>Verilen <paramref name="volume"/> için WAV baytları; son sonuç önbellekte tutulur.</summary>
    public byte[] WavBytes(int volume)
    {
        // Mp3 clips carry only a file path, so they have no bytes to encode and must be played
        // from disk.
        if (Pcm is null)
        {
            throw new InvalidOperationException(
                "MP3 dosyası PCM'e çözümlenemediği için biri WAV üretilemiyor.");
        }

        // One cached encoding per clip; a different volume re-encodes and replaces it, so
        // alternating volumes re-encode every time.
        lock (_gate)
        {
            if (_wav is null || _wavVolume != volume)
            {
                _wav = WavAudio.Encode(Pcm, WavAudio.VolumeToGain(volume));
                _wavVolume = volume;
            }

            return _wav;
        }
    }
}
