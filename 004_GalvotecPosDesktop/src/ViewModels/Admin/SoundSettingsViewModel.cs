/*
 * Loads this device's order-sound settings from the store into editable properties, writes them
 * back on Save, and serves one row per sound channel for preview, upload and reset. Each row holds
 * no logic of its own: its commands call back into the view model, which uses the sound service,
 * the library and the store. Save, upload and reset each reread the store's current settings
 * afterwards, so what the panel shows follows what was stored, not what was typed. The rows must
 * exist before settings are first loaded, because loading also fills each row's custom file name.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Services.Sound;

namespace Galvotec.Pos.Desktop.ViewModels.Admin;

/// <summary>Bir ses kanalı satırı — izletmek ve yüklemek için.</summary>
public sealed partial class SoundChannelRow : ObservableObject
{
    /// <summary>
    /// The three callbacks are supplied by the owning view model and each receives this row, so one
    /// handler serves every channel.
    /// </summary>
    public SoundChannelRow(SoundChannel channel, Action<SoundChannelRow> preview,
        Func<SoundChannelRow, Task> upload, Action<SoundChannelRow> reset)
    {
        Channel = channel;
        PreviewCommand = new RelayCommand(() => preview(this));
        UploadCommand = new AsyncRelayCommand(() => upload(this));
        // The second lambda enables reset only while a custom file is set; OnCustomFileNameChanged
        // makes the command re-check this.
        ResetCommand = new RelayCommand(() => reset(this), () => HasCustom);
    }

    public SoundChannel Channel { get; }
    public string Name => SoundChannels.DisplayName(Channel);
    public string MotifText => SoundChannels.MotifDescription(Channel);
    public string VoiceText => SoundChannels.VoiceText(Channel);

    /// <summary>
    /// Null means the channel uses its built-in sound; a change also raises notifications for
    /// HasCustom and SourceText so both refresh in the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustom), nameof(SourceText))]
    private string? _customFileName;

    public bool HasCustom => CustomFileName is not null;

    /// <summary>
    /// For example, with CustomFileName "zil.wav" this reads "Özel ses: zil.wav"; with null it
    /// falls back to the motif description.
    /// </summary>
    public string SourceText => HasCustom
        ? "Özel ses: " + CustomFileName
        : "Pelrito sesi: " + MotifText;

    public IRelayCommand PreviewCommand { get; }
    public IAsyncRelayCommand UploadCommand { get; }
    public IRelayCommand ResetCommand { get; }

    /// <summary>
    /// Without this hook, the reset button would keep its old enabled state after an upload or
    /// reset.
    /// </summary>
    partial void OnCustomFileNameChanged(string? value) => ResetCommand.NotifyCanExecuteChanged();
}

/// <summary>
/// Ayarlar → Sipariş sesleri.
/// </summary>
public sealed partial class SoundSettingsViewModel : AdminSection
{
    /// <summary>
    /// Filled once in the constructor, one row per entry of SoundChannels.All, and never added to
    /// or removed from afterwards.
    /// </summary>
    public ObservableCollection<SoundChannelRow> Channels { get; } = [];

    public SoundSettingsViewModel(
        PageContext ctx,
        Func<Func<CancellationToken, Task>, Task<bool>> run,
        IOrderSoundService sound,
        ISoundSettingsStore store,
        ISoundLibrary library)
        : base("Sipariş sesleri", "\uE767", ctx, run)
    {
        Sound = sound;
        _store = store;
        _library = library;
        // Rows are added before LoadFrom runs, because RefreshChannels only updates rows that
        // already exist.
        foreach (var c in SoundChannels.All)
            Channels.Add(new SoundChannelRow(c, PreviewRow, UploadAsync, ResetRow));
        LoadFrom(store.Current);
    }

    // Yalnız bu cihazın sesi; lisans durumundan etkilenmez.
    protected override bool AffectedByLicense => false;

    public IOrderSoundService Sound { get; }
    private readonly ISoundSettingsStore _store;
    private readonly ISoundLibrary _library;

    /// <summary>
    /// Only two quiet modes are offered; LoadFrom picks the stored mode with First, which throws if
    /// the stored value matches neither option.
    /// </summary>
    public IReadOnlyList<ReasonOption<QuietHoursMode>> QuietModeOptions { get; } = new[]
    {
        new ReasonOption<QuietHoursMode>(QuietHoursMode.Reduced, "Kısık sesle çal"),
        new ReasonOption<QuietHoursMode>(QuietHoursMode.SingleRepeat, "Yalnız bir kez tekrarla"),
    };

    /// <summary>Yinelemede en az ve en çok saniye aralığı.</summary>
    public int MinRepeatSeconds => 10;
    public int MaxRepeatSeconds => 60;

    /// <summary>Özel anons için Windows bir Türkçe ses arıyor; yoksa özel anons sessizdir.</summary>
    public bool SpeechAvailable => Sound.SpeechAvailable;

    /// <summary>Özel anons metni seçiliyken Türkçe ses yoksa uyarı; değilse sessiz kalır.</summary>
    public string? SpeechWarning => UseCustomAnnouncement && !Sound.SpeechAvailable ? SpeechMissingText : null;

    /// <summary>Duyulacak anons sesini bildiren küçük onay satırı: özelde Windows sesinin adı, aksi halde kayıtlı anons.</summary>
    public string? SpeechInfo => UseCustomAnnouncement
        ? Sound.SpeechVoiceName is { } name && Sound.SpeechAvailable ? "Özel anons sesi (Windows): " + name : null
        : "Anons: Pelrito kayıtlı kadın sesi";

    /// <summary>Anonsun örneği, bir kanal üzerinden gösterilir.</summary>
    public string AnnouncePreview => !AnnounceEnabled
        ? "Anons kapalı (yalnız zil)."
        : UseCustomAnnouncement
            ? "Örnek: " + SoundChannels.Announcement(AnnounceTemplate, SoundChannel.Yemeksepeti)
            : "Örnek: " + SoundChannels.VoiceText(SoundChannel.Yemeksepeti) + " Tekrarlarda: Onay bekleyen siparişiniz var.";

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private int _volume;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnnouncePreview))] private bool _announceEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnnouncePreview))] private string _announceTemplate = "Yeni {Kanal} siparişi";
    /// <summary>
    /// The announcement preview, the speech warning and the speech info line all depend on this
    /// flag, so all three are refreshed when it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AnnouncePreview), nameof(SpeechWarning), nameof(SpeechInfo))] private bool _useCustomAnnouncement;
    [ObservableProperty] private bool _repeatEnabled;
    [ObservableProperty] private int _repeatSeconds;
    [ObservableProperty] private bool _quietHoursEnabled;
    /// <summary>
    /// Times are kept as text so the user can type freely; they are validated only in Save, and
    /// LoadFrom overwrites these defaults in the constructor.
    /// </summary>
    [ObservableProperty] private string _quietStart = "23:00";
    [ObservableProperty] private string _quietEnd = "07:00";
    [ObservableProperty] private ReasonOption<QuietHoursMode>? _quietMode;
    [ObservableProperty] private int _quietVolume;
    [ObservableProperty] private bool _flashTaskbar;
    [ObservableProperty] private bool _phoneOrdersFromOtherDevices;

    /// <summary>
    /// Copies every stored field into the bindable properties, then refreshes the channel rows from
    /// the same settings object.
    /// </summary>
    private void LoadFrom(SoundSettings s)
    {
        IsEnabled = s.Enabled;
        Volume = s.Volume;
        AnnounceEnabled = s.AnnounceEnabled;
        AnnounceTemplate = s.AnnounceTemplate;
        UseCustomAnnouncement = s.UseCustomAnnouncement;
        RepeatEnabled = s.RepeatEnabled;
        RepeatSeconds = s.RepeatSeconds;
        QuietHoursEnabled = s.QuietHoursEnabled;
        // The escaped colon is a literal separator, so 7:05 becomes "07:05" whatever the current
        // culture.
        QuietStart = s.QuietStart.ToString("HH\\:mm", CultureInfo.InvariantCulture);
        QuietEnd = s.QuietEnd.ToString("HH\\:mm", CultureInfo.InvariantCulture);
        QuietMode = QuietModeOptions.First(o => o.Value == s.QuietMode);
        QuietVolume = s.QuietVolume;
        FlashTaskbar = s.FlashTaskbar;
        PhoneOrdersFromOtherDevices = s.PhoneOrdersFromOtherDevices;
        RefreshChannels(s);
    }

    /// <summary>Kanal kaynağı (özel/hazır ses) yükleme ve sıfırlama sonrası güncellenir.</summary>
    private void RefreshChannels(SoundSettings s)
    {
        // A channel with no entry in CustomSounds is set back to null, which is how a reset shows
        // up in its row.
        foreach (var row in Channels)
            row.CustomFileName = s.CustomSounds.TryGetValue(row.Channel, out var f) ? f : null;
    }

    /// <summary>
    /// Null becomes an empty string and fails. Hours may have one or two digits, with a colon or a
    /// dot as separator: " 7.30 " parses to 07:30, while "24:00" and "7:5" fail.
    /// </summary>
    internal static bool TryParseTime(string? text, out TimeOnly time) =>
        TimeOnly.TryParseExact((text ?? string.Empty).Trim(), ["H:mm", "HH:mm", "H.mm", "HH.mm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    /// <summary>Sessiz saatleri doğrular ve ayarları kaydeder.</summary>
    [RelayCommand]
    private void Save()
    {
        // Both times must parse; otherwise only the message is set and nothing is stored.
        if (!TryParseTime(QuietStart, out var start) || !TryParseTime(QuietEnd, out var end))
        {
            Message = "Sessiz saatler SS:dd biçiminde olmalı (ör. 23:00 ve 07:00).";
            return;
        }
        // The with-copy keeps fields this panel does not edit, such as CustomSounds, and a missing
        // quiet-mode choice is stored as Reduced.
        var s = _store.Current with
        {
            Enabled = IsEnabled,
            Volume = Volume,
            AnnounceEnabled = AnnounceEnabled,
            AnnounceTemplate = AnnounceTemplate,
            UseCustomAnnouncement = UseCustomAnnouncement,
            RepeatEnabled = RepeatEnabled,
            RepeatSeconds = RepeatSeconds,
            QuietHoursEnabled = QuietHoursEnabled,
            QuietStart = start,
            QuietEnd = end,
            QuietMode = QuietMode?.Value ?? QuietHoursMode.Reduced,
            QuietVolume = QuietVolume,
            FlashTaskbar = FlashTaskbar,
            PhoneOrdersFromOtherDevices = PhoneOrdersFromOtherDevices,
        };
        _store.Save(s);
        // Reloading also normalises the times: a typed "7.30" is shown as "07:30" after saving.
        LoadFrom(_store.Current); // panel kaydedilmiş ayarlarla aynı kalır
        Saved();
    }

    /// <summary>
    /// Preview uses the panel's current values, not the saved ones, with volume clamped to 0–100,
    /// so 130 plays at 100.
    /// </summary>
    private void PreviewRow(SoundChannelRow row) =>
        Sound.Preview(row.Channel, new SoundPreview(Math.Clamp(Volume, 0, 100), AnnounceEnabled,
            AnnounceTemplate, UseCustomAnnouncement));

    private async Task UploadAsync(SoundChannelRow row)
    {
        var path = await Ctx.Dialogs.PickOpenFileAsync("Ses dosyası (*.wav;*.mp3)|*.wav;*.mp3");
        // A cancelled picker, returning null or empty, ends the upload silently.
        if (string.IsNullOrEmpty(path)) return;
        var result = _library.Import(row.Channel, path);
        // A rejected file leaves the store and the rows as they were; the error goes both to the
        // message line and to a dialog, with a generic text if Error is null.
        if (!result.IsValid)
        {
            Message = result.Error;
            await Ctx.Dialogs.ShowMessageAsync("Sipariş sesleri", result.Error ?? "Ses yüklenemedi.", true);
            return;
        }
        // Rereads the store's current settings so the row shows its new file name and its reset
        // command becomes enabled.
        RefreshChannels(_store.Current);
        // The Turkish culture gives a comma as decimal separator, so a duration of 4.26 seconds is
        // shown as "4,3 sn".
        Message = string.Format(CultureInfo.GetCultureInfo("tr-TR"),
            "{0} için özel ses yüklendi ({1:0.0} sn). {2}", row.Name, result.Duration.TotalSeconds, UploadNotice);
    }

    private void ResetRow(SoundChannelRow row)
    {
        // After the library reverts the channel, the refresh finds no custom entry for it and
        // clears the row's file name.
        _library.ResetToDefault(row.Channel);
        RefreshChannels(_store.Current);
        Message = row.Name + " için Pelrito sesine dönüldü.";
    }

    /// <summary>Yükleme sonrası mesaja eklenen kullanım hakkı uyarısı.</summary>
    public const string UploadNotice = "Yüklediğiniz sesin kullanım hakkı size aittir.";
    /// <summary>Yüklenebilecek sesin biçim, boyut ve süre sınırı.</summary>
    public const string UploadLimitsText = "WAV ya da MP3, en çok 1 MB ve 10 saniye.";

    /// <summary>Türkçe konuşma sesi yokken gösterilen uyarı.</summary>
    public const string SpeechMissingText =
        "Özel anons metni için bu bilgisayarda Türkçe konuşma sesi yüklü değil; anons yapılmaz, yalnız zil çalar. " +
        "Windows Ayarlar → Saat ve dil → Konuşma → Ses ekle → Türkçe ile eklenebilir ya da Pelrito kayıtlı anonsuna dönülebilir.";
}
