namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>State of the server's Windows service on this machine.</summary>
public enum LocalServiceState
{
    Unknown,
    NotInstalled,
    Stopped,
    Starting,
    Running
}
