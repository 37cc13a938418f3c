namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>The monitors attached to this computer and the till window's place on them.</summary>
public interface IDisplayMonitors
{
    IReadOnlyList<DisplayMonitor> List();

    /// <summary>Device names of the monitors the till window is on.</summary>
    IReadOnlyCollection<string> PosMonitors();

    /// <summary>Device name of the monitor that holds most of the till window.</summary>
    string? PosHomeMonitor();

    bool MovePosWindowTo(DisplayMonitor monitor);
}
