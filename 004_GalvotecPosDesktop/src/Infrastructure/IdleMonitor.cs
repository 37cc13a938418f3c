using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Galvotec.Pos.Desktop.Infrastructure;

/// <summary>
/// Kiosk auto-logoff: fires once when no keyboard, mouse, touch or stylus input has been
/// seen for the configured span.
/// </summary>
public sealed class IdleMonitor : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Func<TimeSpan> _limit;
    private readonly Action _onIdle;
    /// <summary>
    /// TickCount64 is monotonic and 64-bit, so wall-clock changes and the 32-bit wrap do not affect
    /// the idle span.
    /// </summary>
    private long _lastInputTick = Environment.TickCount64;

    public IdleMonitor(Func<TimeSpan> limit, Action onIdle)
    {
        _limit = limit;
        _onIdle = onIdle;
        // PreProcessInput: her donanim girisi, bir kontrol onu tuketmeden once gorulur.
        InputManager.Current.PreProcessInput += OnInput;
        // Background priority with a 15-second tick, so logoff can fire up to about 15 seconds
        // after the limit.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += (_, _) => Check();
        _timer.Start();
    }

    public void Reset() => _lastInputTick = Environment.TickCount64;

    private void OnInput(object? s, PreProcessInputEventArgs e)
    {
        // Mouse movement is not counted; only clicks, wheel, keys, touch and stylus-down keep the
        // session alive.
        if (e.StagingItem.Input is KeyboardEventArgs or MouseButtonEventArgs or TouchEventArgs
            or StylusDownEventArgs or MouseWheelEventArgs)
            _lastInputTick = Environment.TickCount64;
    }

    private void Check()
    {
        // The limit is read on every tick, so a settings change applies without recreating the
        // monitor.
        var limit = _limit();
        if (limit <= TimeSpan.Zero) return;   // 0 — hareketsizlik cikisi kapali
        if (Environment.TickCount64 - _lastInputTick >= (long)limit.TotalMilliseconds)
        {
            // Resetting before the callback means it fires once per idle span instead of on every
            // later tick.
            Reset();   // tek seferlik tetik
            _onIdle();
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        // Unsubscribing from the process-wide InputManager is needed, or it keeps this instance
        // reachable and counting input.
        InputManager.Current.PreProcessInput -= OnInput;
    }
}
