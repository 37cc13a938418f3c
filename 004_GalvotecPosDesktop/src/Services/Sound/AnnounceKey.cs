namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Placeholders of the announcement template.</summary>
public static class AnnounceKey
{
    /// <summary>Replaced by the channel's spoken name.</summary>
    public const string ChannelPlaceholder = "{Kanal}";
}
