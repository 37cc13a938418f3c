namespace Galvotec.Pos.Desktop.Services.Sound;

/// <summary>Outcome of importing a custom sound: its length, or why it was refused.</summary>
public sealed record SoundImportResult(string? Error, TimeSpan Duration)
{
    public bool IsValid => Error is null;
}
