namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Speaks an announcement with the system's Turkish voice.</summary>
public interface ISpeechAnnouncer
{
    bool IsAvailable { get; }

    string? VoiceName { get; }

    void Speak(string text, int volume, CancellationToken ct);
}
