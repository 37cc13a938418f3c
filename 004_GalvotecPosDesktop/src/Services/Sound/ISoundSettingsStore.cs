namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>The order sound settings and the folder of the user's own sounds.</summary>
public interface ISoundSettingsStore
{
    SoundSettings Current { get; }

    string CustomSoundsDirectory { get; }

    event EventHandler? Changed;

    void Save(SoundSettings settings);
}
