namespace Galvotec.Pos.Desktop.Services;

/// <summary>Whether the server is reachable; Unknown (nothing settled yet) counts as online.</summary>
public enum ConnectionState
{
    Unknown,
    Online,
    Reconnecting,
    Offline
}
