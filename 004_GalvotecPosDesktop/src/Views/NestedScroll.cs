using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Scroll-container policy for the touch POS.
///
/// A wheel over a nested viewer that cannot move any further in the wheel's direction
/// is handed to the nearest ancestor viewer that can. Pixel-scrolling viewers move a
/// fixed step per notch, and quick successive notches add up instead of restarting from
/// the current offset.
///
/// With <see cref="PanOnlyWhenScrollableProperty"/> set, a viewer only pans on the axes
/// whose content actually overflows, so a viewer whose content fits does not take touch
/// moves away from the viewers around it.
/// </summary>
public static class NestedScroll
{
    /// <summary>
    /// Set to 1 once; Interlocked keeps a second Register call from adding duplicate class
    /// handlers.
    /// </summary>
    private static int _registered;
    /// <summary>
    /// Pixels per notch. One standard notch of delta 120 moves 48 px; delta -240 moves 96 px down.
    /// </summary>
    private const double WheelStep = 48;

    public static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel));
        // A wheel inside a popup stops at the popup instead of scrolling the screen
        // beneath it.
        EventManager.RegisterClassHandler(typeof(Popup), UIElement.MouseWheelEvent, new MouseWheelEventHandler(OnPopupMouseWheel));
    }

    /// <summary>Source of the current keyboard modifiers.</summary>
    internal static Func<ModifierKeys> Modifiers { get; set; } =
        () => Keyboard.Modifiers;

    /// <summary>Last commanded offset of a pixel viewer, with the offset it was issued at.</summary>
    private static readonly DependencyProperty WheelPendingProperty =
        DependencyProperty.RegisterAttached(
            "WheelPending", typeof(WheelPending), typeof(NestedScroll),
            new PropertyMetadata(null));

    /// <summary>
    /// Seen is the offset at the time the command was given; To is where it was sent.
    /// </summary>
    private sealed record WheelPending(double Seen, double To);

    /// <summary>
    /// Opt-in: restricts the viewer's panning mode to the axes that can actually scroll,
    /// updated whenever its extent or viewport changes. Set on a ScrollViewer or on a
    /// control whose template holds one.
    /// </summary>
    public static readonly DependencyProperty PanOnlyWhenScrollableProperty =
        DependencyProperty.RegisterAttached(
            "PanOnlyWhenScrollable", typeof(bool), typeof(NestedScroll),
            new PropertyMetadata(false, OnPanOnlyWhenScrollableChanged));

    /// <summary>
    /// The panning mode a host viewer had before this policy started changing it, so it can be
    /// restored once content overflows again.
    /// </summary>
    private static readonly DependencyProperty WantedPanningProperty =
        DependencyProperty.RegisterAttached(
            "WantedPanning", typeof(PanningMode?), typeof(NestedScroll));

    public static bool GetPanOnlyWhenScrollable(DependencyObject d) =>
        (bool)d.GetValue(PanOnlyWhenScrollableProperty);
    public static void SetPanOnlyWhenScrollable(DependencyObject d, bool value) =>
        d.SetValue(PanOnlyWhenScrollableProperty, value);

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0) return;
        // Ctrl or Shift with the wheel is left to the default handling, untouched here.
        if ((Modifiers() & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;

        if (WheelHandOver(e.OriginalSource as DependencyObject, e.Delta)
            is not (var target, var claimant))
            return;
        // The class handler fires on every viewer on the route; acting only on the target makes
        // the hand-over happen once.
        if (!ReferenceEquals(sender, target)) return;

        e.Handled = true;
        Scroll(claimant, e);
    }

    /// <summary>
    /// Walking up from <paramref name="source"/>: the first viewer that cannot scroll
    /// further in the wheel's direction is the target, the nearest ancestor viewer that
    /// can is the claimant. Null when the first scrollable viewer has no such target
    /// below it, or when no viewer can scroll. Viewers inside a text box template are
    /// never taken as target.
    /// </summary>
    internal static (ScrollViewer Target, ScrollViewer Claimant)? WheelHandOver(
        DependencyObject? source, int delta)
    {
        ScrollViewer? target = null;

        for (var node = source; node is not null; node = Parent(node))
        {
            if (node is not ScrollViewer sv) continue;
            // A scrollable viewer with no stuck viewer below it means the wheel is its own;
            // returning null leaves the default handling.
            if (CanScroll(sv, delta)) { if (target is not null) return (target, sv); break; }
            // A text box's own viewer is passed over, though a viewer further up can still become
            // target.
            target ??= ((FrameworkElement)sv).TemplatedParent is TextBoxBase ? null : sv;
        }

        return null;
    }

    private static void Scroll(ScrollViewer target, MouseWheelEventArgs e)
    {
        if (!ScrollsByPixel(target))
        {
            // Item-based viewer: raise the wheel as its own MouseWheel event so its
            // built-in scrolling applies.
            var moved = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent
            };
            target.RaiseEvent(moved);
            return;
        }

        // Pixel viewer: continue from the pending destination while the viewer still
        // stands where that destination was issued, so quick notches add up.
        var pending = (WheelPending?)target.GetValue(WheelPendingProperty);
        // Exact equality: any move since the last notch, by hand or by layout, drops the pending
        // destination.
        var from = pending is not null && pending.Seen.Equals(target.VerticalOffset)
            ? pending.To
            : target.VerticalOffset;

        // Clamped to [0, ScrollableHeight]; a notch up at the top gives 0 again.
        var to = Math.Clamp(
            from - (e.Delta / 120.0) * WheelStep,
            0, target.ScrollableHeight);
        target.SetValue(WheelPendingProperty, new WheelPending(target.VerticalOffset, to));
        // Removing first keeps exactly one subscription however many notches arrive.
        target.ScrollChanged -= OnPendingScrollChanged;
        target.ScrollChanged += OnPendingScrollChanged;
        target.ScrollToVerticalOffset(to);
    }

    /// <summary>Drops the pending destination once the viewer has actually moved.</summary>
    private static void OnPendingScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Ignores ScrollChanged bubbling up from nested viewers.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        if (e.VerticalChange == 0) return;
        var target = (ScrollViewer)sender;
        target.ScrollChanged -= OnPendingScrollChanged;
        target.ClearValue(WheelPendingProperty);
    }

    private static bool ScrollsByPixel(ScrollViewer sv) =>
        !sv.CanContentScroll || sv.ActualHeight < 2 * sv.ViewportHeight;

    private static void OnPopupMouseWheel(object sender, MouseWheelEventArgs e) =>
        e.Handled = true;

    private static void OnPanOnlyWhenScrollableChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement host) return;
        host.Loaded -= OnPanHostLoaded;
        // Turning the property off only unhooks Loaded; a viewer already attached keeps its
        // ScrollChanged handler and current mode.
        if (e.NewValue is true)
        {
            host.Loaded += OnPanHostLoaded;
            // An already loaded host gets no further Loaded event, so it is attached now.
            if (host.IsLoaded) Attach(host);
        }
    }

    private static void OnPanHostLoaded(object sender, RoutedEventArgs e) =>
        Attach((FrameworkElement)sender);

    /// <summary>
    /// Finds the viewer (the host itself or the first one in its template), remembers
    /// the panning mode a host viewer asked for, and keeps its panning mode in step
    /// with what can scroll.
    /// </summary>
    private static void Attach(FrameworkElement host)
    {
        // The template must exist before its viewer can be searched for.
        host.ApplyTemplate();
        var sv = host as ScrollViewer ?? TemplateScrollViewer(host);
        if (sv is null) return;

        // Recorded once, so the mode set by this policy is never taken for the wanted one.
        if (ReferenceEquals(sv, host) && sv.GetValue(WantedPanningProperty) is null)
            sv.SetValue(WantedPanningProperty, sv.PanningMode);

        sv.ScrollChanged -= OnPanScrollChanged;
        sv.ScrollChanged += OnPanScrollChanged;
        UpdatePanning(sv);
    }

    private static void OnPanScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        // Only size changes matter; plain offset changes leave the overflow unchanged.
        if (e.ExtentWidthChange != 0 || e.ExtentHeightChange != 0
            || e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0)
            UpdatePanning((ScrollViewer)sender);
    }

    private static void UpdatePanning(ScrollViewer sv)
    {
        // A template viewer takes the wanted mode from the panning mode set on its host.
        var wanted = ((PanningMode?)sv.GetValue(WantedPanningProperty))
            ?? (sv.TemplatedParent is not null
                ? ScrollViewer.GetPanningMode(sv.TemplatedParent)
                : sv.PanningMode);
        var effective = PanningFor(sv, wanted);
        // Assigning only on change avoids needless property-change work on every resize.
        if (sv.PanningMode != effective) sv.PanningMode = effective;
    }

    /// <summary>
    /// The wanted panning mode reduced to the axes whose scroll bar is not disabled and
    /// whose content overflows by more than the tolerance.
    /// </summary>
    internal static PanningMode PanningFor(ScrollViewer sv, PanningMode wanted)
    {
        bool hScrollable = sv.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled
            && sv.ScrollableWidth > Tolerance(sv);
        bool vScrollable = sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
            && sv.ScrollableHeight > Tolerance(sv);

        return wanted switch
        {
            PanningMode.None => PanningMode.None,
            PanningMode.HorizontalOnly => hScrollable ? PanningMode.HorizontalOnly : PanningMode.None,
            PanningMode.VerticalOnly => vScrollable ? PanningMode.VerticalOnly : PanningMode.None,
            _ => (hScrollable, vScrollable) switch
            {
                (true, true) => wanted,
                (true, false) => PanningMode.HorizontalOnly,
                (false, true) => PanningMode.VerticalOnly,
                _ => PanningMode.None,
            },
        };
    }

    /// <summary>
    /// Whether the viewer can still move vertically in the wheel's direction: up while
    /// it is below the top, down while it is above the end.
    /// </summary>
    internal static bool CanScroll(ScrollViewer sv, double delta)
    {
        if (sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled) return false;
        var limit = Tolerance(sv);
        if (sv.ScrollableHeight <= limit) return false;
        return delta > 0
            ? sv.VerticalOffset > limit
            : sv.VerticalOffset < sv.ScrollableHeight - limit;
    }

    /// <summary>
    /// Item scrolling counts in items, so a far smaller slack applies than to pixel offsets.
    /// </summary>
    private static double Tolerance(ScrollViewer sv) =>
        sv.CanContentScroll ? 0.01 : 0.5;

    /// <summary>
    /// Visual parent for visuals; content parent, else logical parent, for content
    /// elements.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d)
            : d is ContentElement ce
                ? ContentOperations.GetParent(ce) ?? LogicalTreeHelper.GetParent(ce)
                : null;

    /// <summary>
    /// First ScrollViewer in the host's template, descending only through elements the
    /// host's template created (and through non-FrameworkElement visuals).
    /// </summary>
    private static ScrollViewer? TemplateScrollViewer(FrameworkElement host) =>
        TemplateScrollViewer(host, host);

    private static ScrollViewer? TemplateScrollViewer(DependencyObject parent, FrameworkElement host)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // Elements from a nested control's own template are skipped, so a viewer inside a
            // child control is never picked.
            if (child is not FrameworkElement fe || ReferenceEquals(fe.TemplatedParent, host))
            {
                if (child is ScrollViewer sv) return sv;
                if (TemplateScrollViewer(child, host) is { } found) return found;
            }
        }
        return null;
    }
}
