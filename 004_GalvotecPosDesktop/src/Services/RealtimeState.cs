namespace Galvotec.Pos.Desktop.Services;

/// <summary>State of the realtime hub connection; Idle until it is started.</summary>
public enum RealtimeState
{
    Idle,
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Stopped
}
