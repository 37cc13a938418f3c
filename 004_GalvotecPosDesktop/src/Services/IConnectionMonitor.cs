using System.ComponentModel;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>Whether the server is reachable, from realtime and API signals.</summary>
public interface IConnectionMonitor : INotifyPropertyChanged
{
    ConnectionState State { get; }

    bool IsOnline { get; }

    event EventHandler? Restored;

    void ReportApiSuccess();

    void ReportApiFailure(Exception error);

    void SetRealtimeState(RealtimeState state);
}
