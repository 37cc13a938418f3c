namespace Galvotec.Pos.Desktop.Services.Sound;

public sealed partial record SoundSettings
{
    /// <summary>Announcement text used when none is set.</summary>
    public const string DefaultAnnounceTemplate = SoundChannels.DefaultAnnouncement;
}
