namespace Galvotec.Pos.Desktop.Services;

/// <summary>Whether the internet (the cloud) answers.</summary>
public enum InternetReachability
{
    Unknown,
    Ok,
    Offline
}
