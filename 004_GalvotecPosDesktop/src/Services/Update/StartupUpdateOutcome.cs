namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Outcome of the update run at the last start.</summary>
public enum StartupUpdateOutcome
{
    None,
    Updated,
    NotInstalled
}
