namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Plays a clip to the end (or until cancelled).</summary>
public interface ISoundOutput
{
    void Play(SoundClip clip, int volume, CancellationToken ct);
}
