namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>The steps of a server update, in order.</summary>
public enum UpdateStep
{
    Backup,
    Files,
    Database,
    Restart,
    Verify
}
