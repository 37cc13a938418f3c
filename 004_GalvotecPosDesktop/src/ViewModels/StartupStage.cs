namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Açılış denetim ekranının aşaması.</summary>
public enum StartupStage
{
    Checking,
    Starting,
    Unreachable,
    Updating,
    Ready
}
