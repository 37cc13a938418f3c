using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>WM_PAINT storm guard for the WPF windows of the dispatcher thread.
///
///   * Storm detection: more than <see cref="PaintStormDetector.Threshold"/> paints within one second suppresses the
///     window: its paints are swallowed and its update region is validated.
///   * Probe timer (1 s, background-priority DispatcherTimer): invalidates a suppressed window once its backed-off delay
///     has passed; if the window stays quiet, normal repaints resume.
///   * Session and display changes request an early probe for every suppressed window.</summary>
public sealed class PaintStormGuard : IDisposable
{
    private const int WmPaint = 0x000F;

    private readonly Dispatcher _dispatcher;
    private readonly ILogger? _log;
    private readonly Func<long> _nowMs;
    private readonly Dictionary<IntPtr, PaintStormDetector?> _detectors = new();
    private readonly DispatcherTimer _probeTimer;

    private PaintStormGuard(Dispatcher dispatcher, ILogger? log, Func<long>? nowMs)
    {
        _dispatcher = dispatcher;
        _log = log;
        // Monotonic millisecond clock; the detectors compare differences only.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        // Background priority and the dispatcher's thread, so ticks run with the message filter
        // and need no locking on _detectors.
        _probeTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = PaintStormDetector.ProbeInterval,
        };
        _probeTimer.Tick += OnProbeTick;
    }

    /// <summary>Install the WM_PAINT storm guard on the dispatcher thread — ComponentDispatcher.ThreadFilterMessage
    /// plus the display / session switch handlers that request an early probe.
    /// Dispose on shutdown unhooks all three.</summary>
    public static PaintStormGuard Install(Dispatcher dispatcher, ILogger? log)
    {
        var guard = new PaintStormGuard(dispatcher, log, null);
        ComponentDispatcher.ThreadFilterMessage += guard.OnThreadFilterMessage;
        SystemEvents.SessionSwitch += guard.OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged += guard.OnDisplaySettingsChanged;
        return guard;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Only the reconnect, logon and unlock reasons trigger a probe; disconnects and locks are
        // ignored.
        if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect
            or SessionSwitchReason.SessionLogon or SessionSwitchReason.SessionUnlock)
            OnSessionOrDisplayChanged();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => OnSessionOrDisplayChanged();

    /// <summary>Hop to the dispatcher (thread affinity) and let the detectors arm the probe early.</summary>
    private void OnSessionOrDisplayChanged() =>
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RestartProbeCadence));

    /// <summary>Number of windows currently suppressed or probing. Diagnostic only.</summary>
    public int SuppressedWindows => _detectors.Values.Count(d => d is { IsActive: true });

    private void OnThreadFilterMessage(ref MSG msg, ref bool handled)
    {
        // A message another filter already handled is left alone.
        if (msg.message != WmPaint || handled) return;
        if (!_detectors.TryGetValue(msg.hwnd, out var detector))
        {
            // No HwndSource: not a WPF window. Cache the miss so the lookup runs once per hwnd.
            detector = HwndSource.FromHwnd(msg.hwnd) is null ? null : new PaintStormDetector();
            // Null entries cache non-WPF windows too. RunProbe prunes them once IsWindow fails, so
            // a reused handle gets looked up again.
            _detectors[msg.hwnd] = detector;
        }
        if (detector is null) return;
        var wasActive = detector.IsActive;
        // Read before OnPaint, so the warning and timer start happen only when the window goes
        // from Normal to suppression.
        if (detector.OnPaint(_nowMs()) == PaintDecision.Pass) return;

        // Suppress: validate the update region so the window does not re-prime WM_PAINT, then swallow the message.
        ValidateRect(msg.hwnd, IntPtr.Zero);
        handled = true;
        // A probing window that falls back to Suppressed also passes this check, because wasActive
        // was true. The timer is already running then, so it is not started again.
        if (!wasActive)
        {
            _log?.LogWarning("PaintStorm SUPPRESS armed — {Threshold} paints/s; WM_PAINT swallowed, probe timer started",
                PaintStormDetector.Threshold);
            if (!_probeTimer.IsEnabled) _probeTimer.Start();
        }
    }

    private void OnProbeTick(object? sender, EventArgs e) => RunProbe();

    private void RunProbe()
    {
        var now = _nowMs();
        // ToList because dead windows are removed mid-iteration
        foreach (var (hwnd, detector) in _detectors.ToList())
        {
            if (!IsWindow(hwnd)) // window gone — prune
            {
                _detectors.Remove(hwnd);
                continue;
            }
            if (detector is null) continue;
            switch (detector.OnProbeTimer(now))
            {
                case ProbeAction.Invalidate:
                    InvalidateRect(hwnd, IntPtr.Zero, false);
                    break;
                case ProbeAction.Recovered:
                    _log?.LogInformation("PaintStorm probe healthy — resuming normal WPF repaints");
                    // Ask for a repaint after recovery so content skipped during suppression is
                    // drawn.
                    InvalidateRect(hwnd, IntPtr.Zero, false);
                    break;
            }
        }
        // The timer stops when no window is suppressed or probing. OnThreadFilterMessage starts it
        // again on the next suppression.
        if (!_detectors.Values.Any(d => d is { IsActive: true })) _probeTimer.Stop();
    }

    private void RestartProbeCadence()
    {
        var requested = false;
        foreach (var detector in _detectors.Values)
        {
            if (detector is not null && detector.RequestProbeNow()) requested = true;
        }
        // Runs a probe now instead of waiting up to a full timer interval.
        if (requested) RunProbe();
    }

    public void Dispose()
    {
        _probeTimer.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        // ThreadFilterMessage is per-thread, so the filter must be removed on the dispatcher
        // thread.
        if (_dispatcher.CheckAccess()) ComponentDispatcher.ThreadFilterMessage -= OnThreadFilterMessage;
        else _dispatcher.Invoke(Unhook);
    }

    private void Unhook() => ComponentDispatcher.ThreadFilterMessage -= OnThreadFilterMessage;

    [DllImport("user32.dll")]
    private static extern bool ValidateRect(IntPtr hWnd, IntPtr lpRect);

    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
}

/// <summary>Per-hwnd storm state (one instance per WPF window, owned by <see cref="PaintStormGuard"/>).</summary>
public sealed class PaintStormDetector
{
    /// <summary>Paints allowed through within one second before suppression engages.</summary>
    public const int Threshold = 200;
    /// <summary>Paints a probe may let through before the window is suppressed again.</summary>
    public const int ProbeAllowance = 3;
    /// <summary>Health-probe timer interval; also the base of the probe backoff.</summary>
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(1);
    /// <summary>Backoff cap for the probe delay.</summary>
    public static readonly TimeSpan MaxProbeDelay = TimeSpan.FromSeconds(8);

    private enum State { Normal, Suppressed, Probing }

    private State _state = State.Normal;
    private long? _storm;
    private int _hotStreak;
    private long _lastProbeAt;
    private int _paintsInWindow;
    private int _cleanProbeCount;
    private long _nextProbeAt;

    /// <summary>
    /// Doubles per clean probe from the 1 s base and caps at 8 s: counts 0,1,2,3 give 1000, 2000,
    /// 4000, 8000 ms. The inner Min keeps the shift at 8 or less.
    /// </summary>
    private long EffectiveDelay() =>
        Math.Min((long)ProbeInterval.TotalMilliseconds << Math.Min(_cleanProbeCount, 8), (long)MaxProbeDelay.TotalMilliseconds);

    public bool IsActive => _state != State.Normal;
    public bool IsSuppressed => _state == State.Suppressed;

    /// <summary>Classify one WM_PAINT: swallowed while suppressed, a few allowed while probing, otherwise counted against
    /// the one-second storm window.</summary>
    public PaintDecision OnPaint(long nowMs)
    {
        if (_state == State.Suppressed) return PaintDecision.Swallow;
        if (_state == State.Probing)
        {
            // A probe lets three paints through; the fourth returns the window to suppression with
            // a longer backoff.
            if (++_paintsInWindow <= ProbeAllowance) return PaintDecision.Pass;
            _state = State.Suppressed;
            _cleanProbeCount++;
            _nextProbeAt = nowMs + EffectiveDelay();
            return PaintDecision.Swallow;
        }
        // Fixed one-second buckets, not a sliding window: the count resets when a paint lands 1000
        // ms or more after the bucket start.
        if (_storm is null || nowMs - _storm >= 1000L) // monotonic — caller passes the tick
        {
            _storm = nowMs;
            _hotStreak = 0;
        }
        _hotStreak++;
        // The 201st paint within one bucket suppresses; a new storm always starts from the
        // shortest delay.
        if (_hotStreak <= Threshold) return PaintDecision.Pass;
        _state = State.Suppressed;
        _cleanProbeCount = 0;
        _nextProbeAt = nowMs + EffectiveDelay();
        return PaintDecision.Swallow;
    }

    /// <summary>Makes a suppressed window due for a probe right away and resets its backoff.</summary>
    public bool RequestProbeNow()
    {
        if (_state != State.Suppressed) return false;
        _cleanProbeCount = 0;
        // Zero puts the deadline in the past, so the next OnProbeTimer call starts a probe at
        // once.
        _nextProbeAt = 0;
        return true;
    }

    /// <summary>Health-probe timer tick: start a probe once due, or confirm health after a quiet probe interval.</summary>
    public ProbeAction OnProbeTimer(long nowMs)
    {
        switch (_state)
        {
            case State.Suppressed:
                // 50 ms tolerance — a DispatcherTimer tick can fire a hair before its deadline
                if (nowMs < _nextProbeAt - 50) return ProbeAction.None;
                _state = State.Probing;
                // Invalidate asks for a repaint; the paints it causes are counted against
                // ProbeAllowance in OnPaint.
                _lastProbeAt = nowMs;
                _paintsInWindow = 0;
                return ProbeAction.Invalidate;
            case State.Probing:
                // A whole interval with no more than three paints counts as healthy. Going over
                // the allowance in OnPaint sends the window back to Suppressed first.
                if (nowMs - _lastProbeAt >= (long)ProbeInterval.TotalMilliseconds - 50)
                {
                    _state = State.Normal;
                    // Starts a fresh storm bucket so paints before the probe don't count toward
                    // the next storm.
                    _storm = nowMs;
                    _hotStreak = 0;
                    _cleanProbeCount = 0;
                    return ProbeAction.Recovered;
                }
                break;
        }
        return ProbeAction.None;
    }
}
