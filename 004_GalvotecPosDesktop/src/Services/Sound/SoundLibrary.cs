namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// The sound of each channel: the user's own file when one was imported, else the built-in file
/// under the program's Sounds folder, else a plain chime made here. Recorded announcements are
/// read from the same folder when present.
/// </summary>
public sealed class SoundLibrary(ISoundSettingsStore settings) : ISoundLibrary
{
    public const long MaxImportBytes = 1024 * 1024;
    public static readonly TimeSpan MaxImportDuration = TimeSpan.FromSeconds(10);

    private readonly Dictionary<string, SoundClip?> _builtIn = [];
    private readonly object _gate = new();

    public static string BuiltInDirectory => Path.Combine(AppContext.BaseDirectory, "Sounds");

    public SoundClip Get(SoundChannel channel)
    {
        if (settings.Current.CustomSounds.TryGetValue(channel, out var file)
            && Load(channel, Path.Combine(settings.CustomSoundsDirectory, file), isCustom: true) is { } custom)
        {
            return custom;
        }

        return BuiltIn(channel, SoundChannels.BuiltInFileName(channel))
            ?? SoundClip.FromPcm(channel, SoundChannels.DisplayName(channel), false, Chime(channel));
    }

    public SoundClip? GetVoice(SoundChannel channel, bool isReminder) =>
        BuiltIn(channel, isReminder ? SoundChannels.ReminderVoiceFileName : SoundChannels.VoiceFileName(channel));

    public SoundImportResult Import(SoundChannel channel, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".wav" or ".mp3"))
            return new SoundImportResult("Yalnız WAV ya da MP3 dosyası yüklenebilir.", TimeSpan.Zero);
        byte[] bytes;
        try
        {
            if (new FileInfo(path).Length > MaxImportBytes)
                return new SoundImportResult("Ses dosyası en çok 1 MB olabilir.", TimeSpan.Zero);
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SoundImportResult("Ses dosyası okunamadı.", TimeSpan.Zero);
        }

        TimeSpan? duration = extension == ".wav" ? WavAudio.Decode(bytes)?.Duration : Mp3Duration(bytes);
        if (duration is not { } length || length <= TimeSpan.Zero)
            return new SoundImportResult("Ses dosyası çözülemedi.", TimeSpan.Zero);
        if (length > MaxImportDuration)
            return new SoundImportResult("Ses en çok 10 saniye olabilir.", length);

        var name = channel + extension;
        try
        {
            Directory.CreateDirectory(settings.CustomSoundsDirectory);
            File.WriteAllBytes(Path.Combine(settings.CustomSoundsDirectory, name), bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SoundImportResult("Ses dosyası kaydedilemedi.", length);
        }

        var sounds = new Dictionary<SoundChannel, string>(settings.Current.CustomSounds) { [channel] = name };
        settings.Save(settings.Current with { CustomSounds = sounds });
        return new SoundImportResult(null, length);
    }

    public void ResetToDefault(SoundChannel channel)
    {
        var sounds = new Dictionary<SoundChannel, string>(settings.Current.CustomSounds);
        if (!sounds.Remove(channel, out var file)) return;
        settings.Save(settings.Current with { CustomSounds = sounds });
        try { File.Delete(Path.Combine(settings.CustomSoundsDirectory, file)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private SoundClip? BuiltIn(SoundChannel channel, string fileName)
    {
        lock (_gate)
        {
            if (!_builtIn.TryGetValue(fileName, out var clip))
            {
                clip = Load(channel, Path.Combine(BuiltInDirectory, fileName), isCustom: false);
                _builtIn[fileName] = clip;
            }

            return clip;
        }
    }

    private static SoundClip? Load(SoundChannel channel, string path, bool isCustom)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var name = isCustom ? Path.GetFileName(path) : SoundChannels.DisplayName(channel);
            if (string.Equals(Path.GetExtension(path), ".mp3", StringComparison.OrdinalIgnoreCase))
            {
                return Mp3Duration(File.ReadAllBytes(path)) is { } length ? SoundClip.FromMp3(channel, name, path, length) : null;
            }

            return WavAudio.Decode(File.ReadAllBytes(path)) is { } pcm ? SoundClip.FromPcm(channel, name, isCustom, pcm) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Two short tones, pitched per channel, for when no sound file is installed.</summary>
    private static PcmAudio Chime(SoundChannel channel)
    {
        const int rate = 22050;
        var baseHz = 660 + 60 * (int)channel;
        var samples = new List<short>();
        foreach (var hz in new[] { baseHz, baseHz * 5 / 4 })
        {
            var n = rate * 3 / 10;
            for (var i = 0; i < n; i++)
            {
                var fade = 1.0 - (double)i / n;
                samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / rate) * fade * 12000));
            }
        }

        return new PcmAudio(samples.ToArray(), rate, 1);
    }

    /// <summary>Length of an MP3 from its first frame's bit rate (constant bit rate assumed); null when none is found.</summary>
    private static TimeSpan? Mp3Duration(byte[] bytes)
    {
        var start = 0;
        // An ID3v2 tag is skipped: 10 header bytes plus the syncsafe size.
        if (bytes.Length > 10 && bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3')
            start = 10 + (bytes[6] << 21 | bytes[7] << 14 | bytes[8] << 7 | bytes[9]);
        int[] v1 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
        int[] v2 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
        for (var i = start; i + 4 <= bytes.Length; i++)
        {
            if (bytes[i] != 0xFF || (bytes[i + 1] & 0xE0) != 0xE0) continue;
            var mpeg1 = (bytes[i + 1] & 0x18) == 0x18;
            var index = bytes[i + 2] >> 4;
            if (index is 0 or 15) continue;
            var kbps = (mpeg1 ? v1 : v2)[index];
            return TimeSpan.FromSeconds((bytes.Length - i) * 8.0 / (kbps * 1000));
        }

        return null;
    }
}
