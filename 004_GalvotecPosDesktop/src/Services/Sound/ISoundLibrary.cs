namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>The sound of each channel: the built-in one or the user's own.</summary>
public interface ISoundLibrary
{
    SoundClip Get(SoundChannel channel);

    /// <summary>The recorded announcement of the channel (or the reminder), if there is one.</summary>
    SoundClip? GetVoice(SoundChannel channel, bool isReminder);

    /// <summary>Checks a WAV or MP3 file and makes it the channel's sound.</summary>
    SoundImportResult Import(SoundChannel channel, string path);

    void ResetToDefault(SoundChannel channel);
}
