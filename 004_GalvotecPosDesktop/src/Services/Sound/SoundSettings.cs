/*
 * Holds the POS sound notification settings as an immutable record with clamping and quiet-hours
 * rules, plus two stores that expose the current settings and raise Changed after each Save.
 * SoundSettingsStore reads sound.json once when constructed, unless in demo mode. Its Save
 * normalizes the input, replaces Current under a lock, writes a temporary file and moves it over
 * sound.json, then raises Changed outside the lock. InMemorySoundSettingsStore follows the same
 * Save sequence without touching disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>
/// Ustawienia dźwiękowych powiadomień POS.
/// </summary>
public sealed partial record SoundSettings
{
    public bool Enabled { get; init; } = true;
    public int Volume { get; init; } = 80;

    public bool AnnounceEnabled { get; init; } = true;
    public bool UseCustomAnnouncement { get; init; }
    public string AnnounceTemplate { get; init; } = DefaultAnnounceTemplate;

    public bool RepeatEnabled { get; init; } = true;
    public int RepeatSeconds { get; init; } = 20;
    public const int MinRepeatSeconds = 10;
    public const int MaxRepeatSeconds = 60;

    public bool QuietHoursEnabled { get; init; }
    public TimeOnly QuietStart { get; init; } = new(23, 0);
    public TimeOnly QuietEnd { get; init; } = new(7, 0);
    public QuietHoursMode QuietMode { get; init; }
    public int QuietVolume { get; init; } = 30;

    public bool FlashTaskbar { get; init; } = true;
    public bool PhoneOrdersFromOtherDevices { get; init; } = true;

    public Dictionary<SoundChannel, string> CustomSounds { get; init; } = [];

    /// <summary>
    /// Excluded from JSON. It clamps on read, so even unnormalized settings give a usable interval:
    /// RepeatSeconds 5 yields 10 s and 90 yields 60 s.
    /// </summary>
    [JsonIgnore]
    public TimeSpan RepeatInterval => TimeSpan.FromSeconds(Math.Clamp(RepeatSeconds, MinRepeatSeconds, MaxRepeatSeconds));

    /// <summary>Okres ciszy, także gdy przechodzi przez północ.</summary>
    public bool IsQuietTime(TimeOnly time)
    {
        // Equal start and end means there is no quiet period at all, not a whole day of quiet.
        if (!QuietHoursEnabled || QuietStart == QuietEnd)
            return false;
        // Start is inclusive and end is exclusive. With the defaults 23:00–07:00 the range wraps
        // midnight, so 23:30 and 06:59 are quiet but 07:00 is not.
        return QuietStart < QuietEnd
            ? time >= QuietStart && time < QuietEnd
            : time >= QuietStart || time < QuietEnd;
    }

    public int EffectiveVolume(TimeOnly time)
    {
        // Only Quieter mode lowers the volume, and Math.Min keeps QuietVolume from ever raising
        // it. With Volume 80 and QuietVolume 30, 23:30 gives 30; any other mode returns Volume.
        var volume = IsQuietTime(time) && QuietMode == QuietHoursMode.Quieter
            ? Math.Min(Volume, QuietVolume)
            : Volume;
        return Math.Clamp(volume, 0, 100);
    }

    public SoundSettings Normalized()
    {
        // The template is trimmed and cut to 80 characters, and a blank template gets the default.
        // CustomSounds is copied into a new dictionary, and null from JSON becomes empty.
        return this with
        {
            Volume = Math.Clamp(Volume, 0, 100),
            QuietVolume = Math.Clamp(QuietVolume, 0, 100),
            RepeatSeconds = Math.Clamp(RepeatSeconds, MinRepeatSeconds, MaxRepeatSeconds),
            AnnounceTemplate = string.IsNullOrWhiteSpace(AnnounceTemplate)
                ? DefaultAnnounceTemplate
                : AnnounceTemplate.Trim()[..Math.Min(AnnounceTemplate.Trim().Length, 80)],
            CustomSounds = new(CustomSounds ?? [])
        };
    }
}

public sealed class SoundSettingsStore : ISoundSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private readonly object _gate = new();
    private readonly bool _persist;
    private readonly ILogger<SoundSettingsStore> _log;
    public string CustomSoundsDirectory { get; }

    public SoundSettingsStore(StartupOptions options, ILogger<SoundSettingsStore> log)
    {
        // Demo mode keeps settings only in memory and puts custom sounds in a temp directory.
        _persist = !options.Demo;
        _log = log;
        CustomSoundsDirectory = _persist
            ? Path.Combine(AppPaths.Root, "sound-custom")
            : Path.Combine(Path.GetTempPath(), "galvotec-demo-sound-custom");
        Current = _persist ? Read() : new SoundSettings();
    }

    public static string FilePath => Path.Combine(AppPaths.Root, "sound.json");

    public SoundSettings Current { get; private set; }

    public event EventHandler? Changed;

    private SoundSettings Read()
    {
        try
        {
            // A missing file or JSON "null" yields defaults. Parsed values are normalized. Only
            // the listed exception types fall back to defaults; any other exception propagates
            // from the constructor.
            return File.Exists(FilePath)
                ? (JsonSerializer.Deserialize<SoundSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new SoundSettings())
                    .Normalized()
                : new SoundSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.LogWarning(ex, "Nie odczytano ustawień dźwięku - używam wartości domyślnych");
            return new SoundSettings();
        }
    }

    public void Save(SoundSettings settings)
    {
        settings = settings.Normalized();
        // The lock serializes updating Current and writing the file. Changed is raised after the
        // lock is released.
        lock (_gate)
        {
            Current = settings;
            if (!_persist)
                return;

            try
            {
                AppPaths.EnsureDirectory(FilePath);
                // Writing to a .tmp file and then moving it with overwrite replaces sound.json as
                // a whole, so a failed write does not leave it half-written.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Current has already changed, so memory and disk differ until a later save
                // succeeds.
                _log.LogWarning(ex, "Nie zapisano ustawień dźwięku");
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Web defaults use camelCase names and case-insensitive reading. Enums are written as
        // their names.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true
        };
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}

/// <summary>
/// Ustawienia dźwięku trzymane wyłącznie w pamięci. Katalog własnych dźwięków można
/// wstrzyknąć; domyślnie jest to unikalny katalog w %TEMP%.
/// </summary>
public sealed class InMemorySoundSettingsStore : ISoundSettingsStore
{
    private readonly string _customSoundsDirectory;
    public InMemorySoundSettingsStore(SoundSettings? initial = null, string? customDirectory = null)
    {
        Current = (initial ?? new SoundSettings()).Normalized();
        // Each instance gets its own GUID-named directory unless one is passed in.
        _customSoundsDirectory = customDirectory ?? Path.Combine(
            Path.GetTempPath(),
            "galvotec-sound-tests",
            Guid.NewGuid().ToString("N"));
    }

    public SoundSettings Current { get; private set; }
    public string CustomSoundsDirectory => _customSoundsDirectory;

    public event EventHandler? Changed;

    public void Save(SoundSettings settings)
    {
        // This store has no lock, unlike the file-backed store.
        Current = settings.Normalized();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
