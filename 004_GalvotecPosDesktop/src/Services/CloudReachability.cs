using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Desktop.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Galvotec.Pos.Desktop.Services;

/// <summary>
/// Result of one probe. Every outcome other than
/// <see cref="CloudProbeOutcome.Reachable"/> counts toward offline.
/// </summary>
public enum CloudProbeOutcome
{
    /// <summary>The cloud answered below 500 — it is up.</summary>
    Reachable,

    /// <summary>The cloud was reported unreachable from outside the probe loop.</summary>
    Unhealthy,

    /// <summary>No usable answer: 5xx, timeout, refused, DNS failure.</summary>
    Failed
}

/// <summary>
/// Pure state machine behind the pill / "Połącz ponownie" decision.
///
/// <para>Turns a stream of probe outcomes into a decision that does not flap
/// on a single dropped request.</para>
/// </summary>
public sealed class CloudReachabilityState
{
    /// <summary>How often we probe while the cloud answers.</summary>
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How soon to probe again once a failure has been seen. A single miss can
    /// be a transient network blip, so a second consecutive miss this much
    /// later is the offline decision.
    /// </summary>
    public static readonly TimeSpan ConfirmDelay = TimeSpan.FromSeconds(2);

    /// <summary>Upper bound for a single probe request.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(4);

    /// <summary>First probe after startup, so the decision is not deferred longer than necessary.</summary>
    public static readonly TimeSpan FirstProbeDelay = TimeSpan.FromSeconds(3);

    /// <summary>Consecutive failures that turn the state Offline.</summary>
    public const int FailuresForOffline = 2;

    /// <summary>
    /// Worst case from "the cloud stops answering" to "the pill says OFFLINE":
    /// <c>ProbeInterval + RequestTimeout + ConfirmDelay + RequestTimeout</c> —
    /// 25 seconds on the shipped numbers.
    /// </summary>
    public static TimeSpan WorstCaseDetection
        => ProbeInterval + RequestTimeout + ConfirmDelay + RequestTimeout;

    /// <summary>
    /// This starts as Unknown and only ever moves to Ok or Offline; Apply never returns it to
    /// Unknown.
    /// </summary>
    public InternetReachability State { get; private set; } = InternetReachability.Unknown;
    public int ConsecutiveFailures { get; private set; }

    /// <summary>Folds one probe into the state; returns how long to wait before the next.</summary>
    public TimeSpan Apply(CloudProbeOutcome outcome)
    {
        if (outcome == CloudProbeOutcome.Reachable)
        {
            ConsecutiveFailures = 0;
            State = InternetReachability.Ok;
            return ProbeInterval;
        }

        // Any failure increments the counter, so after two misses a later third keeps the state
        // Offline and returns ProbeInterval, not ConfirmDelay.
        ConsecutiveFailures++;
        // The first miss leaves State unchanged, whether Ok or Unknown, and asks for a quick
        // confirming probe 2 seconds later.
        if (ConsecutiveFailures < FailuresForOffline)
            return ConfirmDelay;

        State = InternetReachability.Offline;
        return ProbeInterval;
    }

    /// <summary>
    /// Maps an HTTP status to an outcome. Anything below 500 is "the cloud is
    /// up" — a 4xx still proves the path is alive. A 5xx counts as a failure.
    /// </summary>
    public static CloudProbeOutcome Classify(HttpStatusCode status)
        => (int)status >= 500 ? CloudProbeOutcome.Failed : CloudProbeOutcome.Reachable;
}

/// <summary>
/// Probes the cloud surface on its own timer, independent of <see cref="ConnectionMonitor"/>.
///
/// <para>This class owns the <b>Unknown/Ok/Offline</b> answer shown by the
/// pill.</para>
///
/// <para>A 5xx from the cloud counts the same as a refused connection: either way
/// this POS cannot reach its fiscal backend.</para>
///
/// <para>A single non-answer is deliberately <b>not</b> treated as offline;
/// the pill is allowed to lag by one missed probe rather than flap on a single
/// dropped request.</para>
/// </summary>
public sealed partial class CloudReachabilityProbe : ObservableObject, ICloudReachabilityProbe, IDisposable
{
    /// <summary>
    /// The fiscal documents path under the default base is probed. Any status below 500 counts as
    /// up, so an unauthenticated 401 still proves reachability.
    /// </summary>
    private static readonly Uri defaultTarget = new(new Uri(KmpPaths.DefaultBase), KmpPaths.FiscalDocuments);

    private readonly IUiDispatcher ui;
    private readonly ILogger log;
    private readonly Uri? target;
    private readonly bool demo;

    // One client for the life of the process — never created per request, which
    // would exhaust sockets and TIME_WAIT on a busy POS.
    private readonly HttpClient? http;
    private readonly CloudReachabilityState machine = new();

    private readonly object gate = new();
    private readonly SemaphoreSlim signal = new(0, 1);
    private TimeSpan? pendingWait;
    private CancellationTokenSource? loop;

    [ObservableProperty]
    private InternetReachability state = InternetReachability.Unknown;

    public static TimeSpan RequestTimeout => CloudReachabilityState.RequestTimeout;

    public static Uri DefaultTarget => defaultTarget;

    public CloudReachabilityProbe(IUiDispatcher ui, ILogger<CloudReachabilityProbe> log, StartupOptions options)
        : this(ui, log, options.Demo ? null : DefaultTarget, null, options.Demo)
    {
    }

    internal CloudReachabilityProbe(IUiDispatcher ui, ILogger log, Uri? target, HttpMessageHandler? handler, bool demo)
    {
        this.ui = ui;
        this.log = log;
        this.target = target;
        this.demo = demo;

        if (demo)
        {
            // A demo has no cloud at all; show it rather than a permanent OFFLINE pill.
            state = InternetReachability.Ok;
            return;
        }

        // A null target outside demo leaves http null. IsEnabled is then false, and every public
        // entry point returns early.
        if (target is not null)
            http = new HttpClient(handler ?? CreateHandler(), disposeHandler: true) { Timeout = RequestTimeout };
    }

    private static SocketsHttpHandler CreateHandler() => new()
    {
        UseCookies = false,
        Credentials = null,
        PreAuthenticate = false,
        // A redirect is already an answer from the cloud; following it would
        // probe somewhere else.
        AllowAutoRedirect = false,
        ConnectTimeout = RequestTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Demo counts as enabled even though it never probes, because its state is pinned Ok.
    /// </summary>
    public bool IsEnabled => demo || target != null;
    internal Uri? Target => target;

    /// <summary>Starts the probe loop. Idempotent; a second call before Dispose is a no-op.</summary>
    public void Start()
    {
        // With no client there is nothing to probe, so no loop is started and no system events are
        // subscribed. Dispose then has nothing to unsubscribe.
        if (demo || http is null)
            return;

        lock (gate)
        {
            if (loop != null)
                return;
            loop = new CancellationTokenSource();
        }

        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

        // The token is read outside the lock. Dispose can have nulled the field by then, but a
        // Start that raced Dispose after the lock is not guarded here.
        var ct = loop.Token;
        _ = Task.Run(() => RunAsync(ct));
    }

    /// <summary>Probes now rather than waiting out the current interval.</summary>
    public void ProbeNow() => Wake(default);

    /// <summary>
    /// Lets a probe that already took place elsewhere settle the pill, so the
    /// two never disagree at the same moment.
    /// </summary>
    public void ReportCloudResult(bool reachable)
    {
        if (demo || http is null)
            return;

        // An external failure is recorded as Unhealthy, which the machine treats like Failed. One
        // such report plus one failed probe therefore goes Offline.
        var next = Settle(reachable ? CloudProbeOutcome.Reachable : CloudProbeOutcome.Unhealthy);

        // Probe sooner while a failure is being confirmed.
        if (!reachable)
            Wake(next);
    }

    /// <summary>Cuts the wait short so a settled answer shows now, not at the next tick.</summary>
    private void Wake(TimeSpan? next)
    {
        if (demo || http is null)
            return;

        // The latest hint overwrites any earlier one that has not been picked up yet. ProbeNow
        // passes null to clear a hint, so the next wake always probes.
        lock (gate)
            pendingWait = next;

        try
        {
            // The count check avoids an exception in the common case. The catch still covers a
            // release that lands between the check and the call.
            if (signal.CurrentCount == 0)
                signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Two settlements raced; the request is already pending, so doing nothing loses nothing.
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var wait = CloudReachabilityState.FirstProbeDelay;

        // Each pass either sleeps out the current wait and then probes, or is woken early. A woken
        // pass with a hinted wait only re-arms the timer, while one with no hint probes at once.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The semaphore holds at most one permit, so any number of wake-ups between two
                // passes collapse into a single early wake.
                if (await signal.WaitAsync(wait, ct).ConfigureAwait(false))
                {
                    TimeSpan? hinted;
                    lock (gate)
                    {
                        hinted = pendingWait;
                        pendingWait = null;
                    }

                    // A hint comes from ReportCloudResult. The outcome is already folded into the
                    // machine, so probing now would count the same failure twice.
                    if (hinted is { } value)
                    {
                        wait = value;
                        continue;
                    }
                }

                wait = await ProbeOnceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                log.LogWarning(ex, "Probe reachability nie mógł zakończyć próby.");
                wait = CloudReachabilityState.ProbeInterval;
            }
        }
    }

    /// <summary>Runs one probe and folds it into the state; returns how long to wait before the next.</summary>
    internal async Task<TimeSpan> ProbeOnceAsync(CancellationToken ct = default)
    {
        // This is reached only in demo mode or without a target. No outcome is folded in, so the
        // state stays as it is.
        if (http is null || target is null)
            return CloudReachabilityState.ProbeInterval;

        CloudProbeOutcome outcome;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, target);

            // ResponseHeadersRead so a gateway streaming a body never keeps the
            // response alive — the status line is all this needs.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            outcome = CloudReachabilityState.Classify(response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException or IOException)
        {
            log.LogDebug("Probe reachability bez odpowiedzi: {Reason}", ex.Message);
            outcome = CloudProbeOutcome.Failed;
        }

        return Settle(outcome);
    }

    private TimeSpan Settle(CloudProbeOutcome outcome)
    {
        InternetReachability next;
        TimeSpan wait;

        lock (gate)
        {
            // Apply and the read of State happen under the same lock, so a report from another
            // thread cannot slip between them and publish a state the returned wait does not
            // match.
            wait = machine.Apply(outcome);
            next = machine.State;
        }

        // State is an observable property bound to the UI, so it is changed only on the
        // dispatcher. The comparison runs there too, so that a stale post does not log a change.
        ui.Post(() =>
        {
            if (State != next)
            {
                log.LogInformation("Łączność momo kmp: {New}", next);
                State = next;
            }
        });

        return wait;
    }

    /// <summary>Settles reachability directly. Only takes effect in demo mode.</summary>
    internal void SetState(InternetReachability value)
    {
        var next = value;
        if (demo)
            ui.Post(() => State = next);
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            ProbeNow();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => ProbeNow();
    private void OnNetworkAddressChanged(object? sender, EventArgs e) => ProbeNow();

    /// <summary>
    /// The loop is cancelled before the client is disposed, so an in-flight SendAsync ends through
    /// ct and is not reported as a probe failure.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? source;
        lock (gate)
        {
            source = loop;
            loop = null;
        }

        if (source != null)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            source.Cancel();
            source.Dispose();
        }

        http?.Dispose();
    }
}
