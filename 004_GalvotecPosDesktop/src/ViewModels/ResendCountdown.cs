/*
 * Counts down the seconds until a verification code may be resent and exposes them as bindable
 * state. Start sets a deadline from the injectable clock and arms a 250 ms timer. Each tick
 * recomputes the remaining seconds from that deadline, on the captured SynchronizationContext when
 * there is one, and stops the timer at zero. Timer and deadline state is guarded by one lock, and
 * SecondsLeft is assigned outside it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>
/// Doğrulama kodu yeniden gönderme sayacı (60 sn).
/// </summary>
public sealed partial class ResendCountdown : ObservableObject, IDisposable
{
    public const int DefaultSeconds = 60;
    public const string ResendLabel = "Kodu tekrar gönder";
    public const string NewCodeLabel = "Yeni kod gönder";

    /// <summary>
    /// Clock source, replaceable so the countdown can be driven without real time passing.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Captured on the thread that calls Start, so ticks raise PropertyChanged on that thread.
    /// </summary>
    private System.Threading.SynchronizationContext? _context;
    /// <summary>
    /// Null means no countdown is active.
    /// </summary>
    private DateTimeOffset? _until;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(CanResend), nameof(ResendText), nameof(NewCodeText))]
    private int _secondsLeft;

    public ResendCountdown(Func<DateTimeOffset>? now = null) => _now = now ?? (() => DateTimeOffset.Now);

    public bool IsRunning => SecondsLeft > 0;
    public bool CanResend => SecondsLeft == 0;

    public string ResendText =>
        SecondsLeft <= 0 ? ResendLabel : $"Tekrar gönder ({SecondsLeft})";

    public string NewCodeText =>
        SecondsLeft <= 0 ? NewCodeLabel : $"{NewCodeLabel} ({SecondsLeft})";

    public void Start(int seconds = DefaultSeconds)
    {
        lock (_gate)
        {
            // Start(0) or a negative value still yields a one-second countdown.
            _until = _now().AddSeconds(Math.Max(1, seconds));
            _context = System.Threading.SynchronizationContext.Current;
            // Created once and reused; later Start calls only reschedule it.
            _timer ??= new System.Threading.Timer(static s => ((ResendCountdown)s!).OnTick(), this,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _timer.Change(TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        }
        Refresh();
    }

    public void Reset()
    {
        lock (_gate)
        {
            _until = null;
            _timer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        SecondsLeft = 0;
    }

    public void Refresh()
    {
        var left = 0;
        lock (_gate)
        {
            if (_until is { } until)
                left = (int)Math.Ceiling(Math.Max(0, (until - _now()).TotalSeconds));
            if (left == 0)
            {
                _until = null;
                _timer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }
        if (SecondsLeft != left) SecondsLeft = left;
    }

    private void OnTick()
    {
        if (_context != null)
            _context.Post(static _ => ((ResendCountdown)_!).Refresh(), this);
        else
            Refresh();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
