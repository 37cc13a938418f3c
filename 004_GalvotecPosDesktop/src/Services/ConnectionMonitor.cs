using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Infrastructure;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Tracks whether the settlement cloud is reachable.
///
/// <para>Two signals are combined: the realtime hub reports the state of its
/// own connection, and API callers report the outcome of calls that were
/// actually attempted.</para>
///
/// <para>While nothing has been settled yet the state is <c>Unknown</c>,
/// which still counts as online.</para>
/// </summary>
public sealed partial class ConnectionMonitor : ObservableObject, IConnectionMonitor
{
    private readonly IUiDispatcher ui;

    private bool? apiOk;
    private RealtimeState realtime = RealtimeState.Disconnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnline))]
    private ConnectionState state = ConnectionState.Unknown;

    public ConnectionMonitor(IUiDispatcher ui) => this.ui = ui;

    public bool IsOnline => State is ConnectionState.Unknown or ConnectionState.Online;

    public event EventHandler? Restored;

    /// <summary>
    /// The early return avoids posting to the UI on every successful call. It is not synchronized,
    /// so concurrent reports may publish more than once, which Publish tolerates.
    /// </summary>
    public void ReportApiSuccess()
    {
        // Already known to be reachable; nothing changes.
        if (apiOk is true)
            return;

        apiOk = true;
        Publish();
    }

    public void ReportApiFailure(Exception error)
    {
        if (apiOk is false)
            return;

        apiOk = false;
        Publish();
    }

    public void SetRealtimeState(RealtimeState state)
    {
        realtime = state;

        // A hub connection that completed its handshake is itself proof the
        // cloud is reachable, independent of any preceding API probe.
        if (state == RealtimeState.Connected)
            apiOk = true;

        Publish();
    }

    private void Publish()
    {
        var next = Compute(apiOk, realtime);

        ui.Post(() =>
        {
            var previous = State;
            if (previous == next)
                return;

            State = next;

            // Restored fires only on a transition into Online from Offline or Reconnecting. A move
            // from Unknown to Online at startup does not fire it.
            if (next == ConnectionState.Online && previous is ConnectionState.Offline or ConnectionState.Reconnecting)
                Restored?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// <c>null</c> means no API call has settled yet; in that case the
    /// realtime hub is the only evidence.
    /// </summary>
    internal static ConnectionState Compute(bool? apiOk, RealtimeState realtime)
    {
        // A failed API call overrides a Connected hub. The state recovers only through a later
        // success or a fresh Connected report.
        if (apiOk is false)
            return realtime == RealtimeState.Reconnecting
                ? ConnectionState.Reconnecting
                : ConnectionState.Offline;

        // With no API failure, the hub state decides. A Disconnected hub defers to the API outcome,
        // so an app without a hub can still show Online.
        return realtime switch
        {
            RealtimeState.Connecting or RealtimeState.Reconnecting => ConnectionState.Reconnecting,

            RealtimeState.Disconnected => apiOk is true ? ConnectionState.Online : ConnectionState.Unknown,

            _ => apiOk is true || realtime == RealtimeState.Connected
                ? ConnectionState.Online
                : ConnectionState.Unknown
        };
    }
}
