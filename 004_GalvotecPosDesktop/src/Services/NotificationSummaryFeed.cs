using Galvotec.Pos.Contracts.Notifications;
using Galvotec.Pos.Desktop.Infrastructure;
using Galvotec.Pos.Desktop.Services.Api;
using Microsoft.Extensions.Logging;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Keeps the server's notification summary for the bell: fetched on request and then every
/// <see cref="Interval"/> while someone is signed in.
/// </summary>
public sealed partial class NotificationSummaryFeed : ObservableObject, INotificationSummaryFeed, IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IPosApi _api;
    private readonly ISessionContext _session;
    private readonly IUiDispatcher _ui;
    private readonly ILogger<NotificationSummaryFeed> _log;
    private readonly Timer _timer;
    private int _busy;

    [ObservableProperty]
    private NotificationSummaryDto? current;

    public NotificationSummaryFeed(IPosApi api, ISessionContext session, IUiDispatcher ui, ILogger<NotificationSummaryFeed> log)
    {
        _api = api;
        _session = session;
        _ui = ui;
        _log = log;
        _timer = new Timer(_ => RequestRefresh(), null, Interval, Interval);
        // Signing out clears the summary at once, so the next user never sees the last one's.
        _session.Changed += (_, _) =>
        {
            if (!_session.IsAuthenticated) _ui.Post(() => Current = null);
        };
    }

    public void RequestRefresh() => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        // One fetch at a time; a request during a fetch is covered by that fetch.
        if (!_session.IsAuthenticated || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var summary = await _api.GetNotificationSummaryAsync().ConfigureAwait(false);
            _ui.Post(() => Current = summary);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TimeoutException)
        {
            _log.LogDebug(ex, "Bildirim özeti alınamadı");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public void Dispose() => _timer.Dispose();
}
