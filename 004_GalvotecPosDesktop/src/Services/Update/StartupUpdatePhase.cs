namespace Galvotec.Pos.Desktop.Services.Update;

/// <summary>Phases of the update run at startup, reported to the startup screen.</summary>
public enum StartupUpdatePhase
{
    Checking,
    ServerInstalling,
    ServerProgress,
    ServerUpdated,
    ServerSkipped,
    DesktopPackageWaiting,
    DesktopPackageLater,
    Verified,
    BackedUp,
    Installing
}
