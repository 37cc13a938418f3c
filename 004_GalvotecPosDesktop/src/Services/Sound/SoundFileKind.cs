namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Format of a sound file.</summary>
public enum SoundFileKind
{
    Wav,
    Mp3
}
