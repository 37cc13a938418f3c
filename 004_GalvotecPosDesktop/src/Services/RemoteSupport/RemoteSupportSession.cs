/*
 * Keeps one remote-support session for the desktop. StartAsync asks the server to open a session,
 * starts the local launcher for a connection id and password, stores both under a lock, arms a
 * one-shot expiry timer and then reports the connection back to the API. Ending by call, by timer
 * expiry or by launcher exit all pass through ClearAsync, which resets the fields, stops the
 * launcher and raises Changed. RefreshCloudStateAsync polls the server list to follow its state.
 */
using Galvotec.Pos.Contracts.Health;
using Galvotec.Pos.Desktop.Services.Api;
using Galvotec.Destek;

namespace Galvotec.Pos.Desktop.Services.RemoteSupport;

public sealed partial class RemoteSupportSession
{
    /// <summary>
    /// Created lazily with the default launcher on the first get of Shared; the setter can replace
    /// it.
    /// </summary>
    private static RemoteSupportSession? _shared;
    /// <summary>
    /// Guards the grouped writes of the session fields and the swap of the expiry timer.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private IPosApi? _api;
    private ITimer? _expiryTimer;
    public static RemoteSupportSession Shared
    {
        get => _shared ??= new RemoteSupportSession(new Kod16DestekLauncher(Kod16DestekLauncher.DefaultCorePath()));
        set => _shared = value;
    }

    public RemoteSupportSession(IKod16DestekLauncher launcher, TimeProvider? time = null)
    {
        Launcher = launcher;
        _time = time ?? TimeProvider.System;
        // The launcher exiting ends the session through OnLauncherExited.
        launcher.Exited += OnLauncherExited;
    }

    public IKod16DestekLauncher Launcher { get; }

    public Guid? SessionId { get; private set; }
    public string? ConnectionId { get; private set; }
    public string? Password { get; private set; }
    public string? Problem { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }
    public string? CloudState { get; private set; }
    public string? LastEndReason { get; private set; }

    public event EventHandler? Changed;

    public async Task<bool> StartAsync(
        IPosApi api,
        Func<StartRemoteSupportRequest, Task<RemoteSupportSessionDto?>> startOnServer,
        int minutes,
        string? problem,
        CancellationToken ct)
    {
        if (!Launcher.IsInstalled)
            throw new Kod16DestekException("Galvotec Destek kurulu görünmüyor. Önce destek yazılımını kurun.");

        // The running session is ended locally and on the server before a new one is requested.
        if (IsActive)
            await EndAsync("Yeni destek oturumu başlatıldı.", CancellationToken.None);

        var request = new StartRemoteSupportRequest
        {
            Minutes = Math.Clamp(minutes, 15, 120),
            Kod16Destek = true,
            Note = string.IsNullOrWhiteSpace(problem)
                ? null
                : (problem.Trim().Length > 300 ? problem.Trim()[..300] : problem.Trim()),
            StaffName = "Galvotec.pos Masaüstü"
        };

        var session = await startOnServer(request);
        // A null reply leaves the launcher and all state untouched.
        if (session is null)
            return false;

        // Stored so that RefreshCloudStateAsync and EndAsync can reach the API later.
        _api = api;
        string connectionId;
        string password;
        try
        {
            (connectionId, password) = await Launcher.StartAsync(ct);
        }
        catch
        {
            await TryEndRawAsync(api, session.Id, "Destek programı açılmadı.");
            throw;
        }

        lock (_gate)
        {
            SessionId = session.Id;
            ConnectionId = connectionId;
            Password = password;
            Problem = request.Note;
            ExpiresAt = session.ExpiresAt;
            CloudState = "active";
            LastEndReason = null;
        }

        ScheduleExpiryTimer(session.ExpiresAt);
        // Raised before the report, so listeners see the credentials even if reporting is slow or
        // throws.
        RaiseChanged();

        try
        {
            var updated = await api.ReportRemoteSupportConnectionAsync(
                session.Id,
                new RemoteSupportConnectionRequest { ConnectionId = connectionId, Password = password },
                ct);
            CloudState = updated.CloudState;
        }
        catch (ApiException ex) when (ex.IsEndpointMissing)
        {
            CloudState = null;
        }

        RaiseChanged();
        return true;
    }

    public async Task RefreshCloudStateAsync(CancellationToken ct)
    {
        // Does nothing until a start has succeeded.
        if (_api is null || SessionId is null)
            return;

        var id = SessionId.Value;
        var row = (await _api.GetRemoteSupportSessionsAsync(ct))
            .FirstOrDefault(s => s.Id == id);
        if (row is null)
            return;

        // A row the server marks inactive is only cleared locally, and no end call is sent back.
        // The reason depends on whether EndedAt is set.
        if (!row.IsActive)
        {
            await ClearAsync(row.EndedAt.HasValue ? "Yeni destek oturumu başlatıldı." : "Oturum süresi doldu.");
            return;
        }

        if (row.CloudState != CloudState)
        {
            CloudState = row.CloudState;
            RaiseChanged();
        }
    }

    public async Task EndAsync(string reason, CancellationToken ct)
    {
        // Captured first because ClearAsync sets SessionId to null.
        var id = SessionId;
        var api = _api;
        await ClearAsync(reason);

        if (id is not null && api is not null)
            await TryEndRawAsync(api, id.Value, reason);
    }

    private Task ClearAsync(string reason)
    {
        lock (_gate)
        {
            _expiryTimer?.Dispose();
            _expiryTimer = null;

            // If nothing is left to clear, LastEndReason is kept and Changed is not raised, so a
            // second end keeps the first reason. The timer is still disposed.
            if (SessionId is null && !Launcher.IsRunning)
                return Task.CompletedTask;

            SessionId = null;
            ConnectionId = null;
            Password = null;
            Problem = null;
            ExpiresAt = null;
            CloudState = null;
            LastEndReason = reason;
        }

        Launcher.Stop();
        RaiseChanged();
        return Task.CompletedTask;
    }

    private async Task EndAfterLauncherExitAsync()
    {
        // Acts only while a session is held, so an exit during ClearAsync, after SessionId is
        // null, does nothing.
        if (SessionId is not null)
            await EndAsync("Destek programı açılmadı.", CancellationToken.None);
    }

    private void ScheduleExpiryTimer(DateTimeOffset expiresAt)
    {
        var due = expiresAt - _time.GetUtcNow();
        // An expiry already past gives a zero delay, so the timer fires at once.
        if (due < TimeSpan.Zero)
            due = TimeSpan.Zero;

        lock (_gate)
        {
            _expiryTimer?.Dispose();
            // One-shot: an infinite period means no repeat. On expiry the session is cleared
            // locally without a server call.
            _expiryTimer = _time.CreateTimer(
                OnExpiryTimer,
                null,
                due,
                System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private static async Task TryEndRawAsync(IPosApi api, Guid id, string reason)
    {
        try
        {
            // Uses CancellationToken.None and swallows every error, so ending works even after the
            // caller's token is cancelled.
            await api.EndRemoteSupportAsync(id, reason, CancellationToken.None);
        }
        catch
        {
        }
    }

    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnLauncherExited(object? sender, EventArgs e)
    {
        _ = EndAfterLauncherExitAsync();
    }

    private void OnExpiryTimer(object? state)
    {
        _ = ClearAsync("Oturum süresi doldu.");
    }
}
