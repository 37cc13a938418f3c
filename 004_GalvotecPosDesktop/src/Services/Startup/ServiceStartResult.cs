namespace Galvotec.Pos.Desktop.Services.Startup;

/// <summary>Outcome of starting the server's Windows service.</summary>
public enum ServiceStartResult
{
    Started,
    Denied,
    NotInstalled
}
