/*
 * An attached Command that runs an ICommand on a mouse or touch long press, or on a right-click.
 * Setting Command hooks preview input events and keeps per-element State in a weak table, and
 * clearing it unhooks them. A press starts a LongPressGesture and a 40 ms timer that tracks the
 * pointer. The timer cancels the press if the surrounding ScrollViewer scrolls, and runs the
 * command once the gesture's Tick reports completion. The following button-up is then handled so
 * the press does not also act as a click. Two small binding converters follow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.Views;

public static class TableGesture
{
    /// <summary>
    /// Holds gesture state for one element; each element gets one instance, created when its
    /// Command is first set.
    /// </summary>
    private sealed class State
    {
        public readonly LongPressGesture Gesture = new(600, 12);
        public readonly System.Diagnostics.Stopwatch Clock = new();
        public System.Windows.Threading.DispatcherTimer? Timer;
        /// <summary>
        /// Set once the long press has fired, so the matching release is handled instead of acting
        /// as a click.
        /// </summary>
        public bool SuppressClick;
        public ScrollViewer? Scroller;
        public double StartHorizontal;
        public double StartVertical;
        public TouchDevice? Touch;

        /// <summary>
        /// True when the ancestor ScrollViewer moved more than 4 on either axis since the press
        /// began. A vertical offset going from 100 to 105 counts as scrolled, while 104 does not.
        /// </summary>
        public bool Scrolled => Scroller is { } scroller
                                && (Math.Abs(scroller.VerticalOffset - StartVertical) > 4
                                    || Math.Abs(scroller.HorizontalOffset - StartHorizontal) > 4);
    }

    /// <summary>
    /// ConditionalWeakTable ties state to an element without keeping that element alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, State> States = new();

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(TableGesture),
            new PropertyMetadata(null, OnCommandChanged));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.RegisterAttached("CommandParameter", typeof(object), typeof(TableGesture), new PropertyMetadata(null));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? value) => d.SetValue(CommandProperty, value);
    public static object? GetCommandParameter(DependencyObject d) => d.GetValue(CommandParameterProperty);
    public static void SetCommandParameter(DependencyObject d, object? value) => d.SetValue(CommandParameterProperty, value);

    /// <summary>
    /// Points are read relative to the hosting window, or to the element when it has none; every
    /// gesture point must use this same frame.
    /// </summary>
    private static IInputElement FrameOf(FrameworkElement el) => Window.GetWindow(el) ?? el;

    /// <summary>
    /// Walks up the visual parents and returns the nearest ScrollViewer, or null.
    /// </summary>
    private static ScrollViewer? ScrollerOf(DependencyObject el)
    {
        for (var parent = VisualTreeHelper.GetParent(el); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is ScrollViewer sv) return sv;
        return null;
    }

    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        var hasState = States.TryGetValue(el, out _);
        if (e.NewValue is null)
        {
            if (hasState) Unhook(el);
            return;
        }
        // A later non-null command only replaces the value, because handlers are hooked once and
        // never subscribed twice.
        if (hasState) return;
        States.Add(el, new State());
        // Disables the system press-and-hold gesture on this element so touch holds are left to
        // this behavior.
        Stylus.SetIsPressAndHoldEnabled(el, false);
        el.PreviewMouseLeftButtonDown += OnMouseDown;
        el.PreviewMouseMove += OnMouseMove;
        el.PreviewMouseLeftButtonUp += OnMouseUp;
        el.PreviewMouseRightButtonUp += OnRightUp;
        el.PreviewTouchDown += OnTouchDown;
        el.PreviewTouchMove += OnTouchMove;
        el.PreviewTouchUp += OnTouchUp;
        el.MouseLeave += OnLeave;
        el.Unloaded += OnUnloaded;
    }

    private static void Unhook(FrameworkElement el)
    {
        if (States.TryGetValue(el, out var st))
        {
            // The running timer's closure references the element and its state, so the timer is
            // stopped before the state is dropped.
            st.Timer?.Stop();
            States.Remove(el);
        }
        el.PreviewMouseLeftButtonDown -= OnMouseDown;
        el.PreviewMouseMove -= OnMouseMove;
        el.PreviewMouseLeftButtonUp -= OnMouseUp;
        el.PreviewMouseRightButtonUp -= OnRightUp;
        el.PreviewTouchDown -= OnTouchDown;
        el.PreviewTouchMove -= OnTouchMove;
        el.PreviewTouchUp -= OnTouchUp;
        el.MouseLeave -= OnLeave;
        el.Unloaded -= OnUnloaded;
    }

    /// <summary>
    /// Unloading cancels a pending press but keeps the handlers and state, so a reloaded element
    /// still responds.
    /// </summary>
    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && States.TryGetValue(el, out var st))
        {
            st.Timer?.Stop();
            st.Gesture.Cancel();
        }
    }

    private static void Begin(FrameworkElement el, Point p, TouchDevice? touch = null)
    {
        if (!States.TryGetValue(el, out var st)) return;
        // Each press clears leftover click suppression and records the starting scroll offsets,
        // which are 0 without a ScrollViewer.
        st.SuppressClick = false;
        st.Touch = touch;
        st.Scroller = ScrollerOf(el);
        st.StartHorizontal = st.Scroller?.HorizontalOffset ?? 0;
        st.StartVertical = st.Scroller?.VerticalOffset ?? 0;
        st.Gesture.Begin(p.X, p.Y);
        st.Clock.Restart();
        st.Timer ??= CreateTimer(el, st);
        st.Timer.Start();
    }

    private static System.Windows.Threading.DispatcherTimer CreateTimer(FrameworkElement el, State st)
    {
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        // On each tick the timer stops if the gesture ended, updates the pointer position and
        // cancels on inactivity or scrolling. It then fires once Tick accepts the elapsed
        // milliseconds.
        timer.Tick += (_, _) =>
        {
            if (!st.Gesture.IsActive) { timer.Stop(); return; }
            Track(el, st);
            if (!st.Gesture.IsActive || st.Scrolled) { st.Gesture.Cancel(); timer.Stop(); return; }
            if (!st.Gesture.Tick(st.Clock.ElapsedMilliseconds)) return;
            timer.Stop();
            // The flag is set before the command runs so the later button-up is swallowed.
            st.SuppressClick = true;
            Run(el);
        };
        return timer;
    }

    private static void Track(FrameworkElement el, State st)
    {
        var frame = FrameOf(el);
        // A touch press follows its own device and cancels once that device is inactive. A mouse
        // press only tracks while the left button is still down.
        if (st.Touch is { } touch)
        {
            if (!touch.IsActive) { st.Gesture.Cancel(); return; }
            var pt = touch.GetTouchPoint(frame).Position;
            st.Gesture.Move(pt.X, pt.Y);
        }
        else if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            var pt = Mouse.GetPosition(frame);
            st.Gesture.Move(pt.X, pt.Y);
        }
    }

    private static void Run(FrameworkElement el)
    {
        var cmd = GetCommand(el);
        var par = GetCommandParameter(el);
        if (cmd is not null && cmd.CanExecute(par)) cmd.Execute(par);
    }

    private static void End(FrameworkElement el, RoutedEventArgs e, bool swallowClick)
    {
        if (!States.TryGetValue(el, out var st)) return;
        st.Timer?.Stop();
        var fired = st.Gesture.Release();
        // The click is swallowed when the release completes the gesture or the timer already fired
        // it, and the flag is then reset for the next press.
        if (swallowClick && (fired || st.SuppressClick)) { e.Handled = true; st.SuppressClick = false; }
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from stylus or touch carry a StylusDevice and are ignored here,
        // because the touch handlers cover them.
        if (sender is FrameworkElement el && e.StylusDevice is null) Begin(el, e.GetPosition(FrameOf(el)));
    }

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement el && States.TryGetValue(el, out var st) && e.StylusDevice is null)
        {
            var pt = e.GetPosition(FrameOf(el));
            st.Gesture.Move(pt.X, pt.Y);
        }
    }

    private static void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el) End(el, e, swallowClick: true);
    }

    // Right-click is an alternative to the long press.
    private static void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        // Promoted stylus right-clicks are ignored, and a real right button-up runs the command
        // directly.
        if (sender is not FrameworkElement el || e.StylusDevice is not null) return;
        Run(el);
        e.Handled = true;
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement el && States.TryGetValue(el, out var st))
        {
            st.Timer?.Stop();
            st.Gesture.Cancel();
        }
    }

    private static void OnTouchDown(object sender, TouchEventArgs e)
    {
        if (sender is FrameworkElement el) Begin(el, e.GetTouchPoint(FrameOf(el)).Position, e.TouchDevice);
    }

    private static void OnTouchMove(object sender, TouchEventArgs e)
    {
        if (sender is FrameworkElement el && States.TryGetValue(el, out var st))
        {
            var pt = e.GetTouchPoint(FrameOf(el)).Position;
            st.Gesture.Move(pt.X, pt.Y);
        }
    }

    private static void OnTouchUp(object sender, TouchEventArgs e)
    {
        if (sender is not FrameworkElement el || !States.TryGetValue(el, out var st)) return;
        st.Timer?.Stop();
        st.Touch = null;
        // A touch release never marks its event handled. It only sets SuppressClick, so OnMouseUp
        // swallows a following mouse-up through End.
        if (st.Gesture.Release()) st.SuppressClick = true;
    }
}

/// <summary>
/// Shows the simple runtime type name of the bound value, or null for null, and only converts one
/// way.
/// </summary>
public sealed class TypeNameConverter : System.Windows.Data.IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value?.GetType().Name;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

public sealed class LicenseStateTextConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// License state codes use the domain text. Other values look up a "LicState_" resource keyed
    /// by their string form, falling back to ToString.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value switch
        {
            null => null,
            Galvotec.Pos.Contracts.Licensing.LicenseStateCode code =>
                Domain.LicenseDisplay.StateText(code),
            _ => Resources.Strings.ResourceManager
                     .GetString($"LicState_{value}", Resources.Strings.Culture) ?? value.ToString()
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
