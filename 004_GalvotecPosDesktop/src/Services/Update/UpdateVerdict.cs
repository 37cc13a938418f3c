namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>What the update progress screen concludes.</summary>
public enum UpdateVerdict
{
    Unknown,
    InProgress,
    Succeeded,
    Failed,
    Indeterminate
}
