namespace Galvotec.Pos.Desktop.Services.CustomerDisplay;

/// <summary>
/// One attached monitor in physical pixels. DeviceName is the GDI name (\\.\DISPLAY2), DeviceId
/// the stable id of the monitor itself (null when Windows gives none); Scale is its DPI scale.
/// </summary>
public sealed record DisplayMonitor(
    string DeviceName,
    string? DeviceId,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary,
    double Scale = 1.0)
{
    public int Right => Left + Width;

    public int Bottom => Top + Height;

    /// <summary>The two monitors share more than an edge (mirrored or overlapping displays).</summary>
    public bool Overlaps(DisplayMonitor other) =>
        CustomerDisplayPlacement.Overlaps(PixelRect.Of(this), PixelRect.Of(other));

    /// <summary>How the monitor is named to the user.</summary>
    public string Title => $"{DeviceName.TrimStart('\\', '.')} ({Width}×{Height}{(IsPrimary ? ", birincil" : string.Empty)})";

    public override string ToString() => Title;
}
