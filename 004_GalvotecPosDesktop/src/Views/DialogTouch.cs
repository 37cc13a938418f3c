using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached behavior for dialog bodies. It turns off a ScrollViewer's manipulation panning while
/// the content fits in the viewport, so a finger drag does not shove the whole popup across the
/// screen. It turns panning back on when the content is taller than the viewport. Set it on the
/// outermost ScrollViewer of a modal dialog.
///
/// Elements marked IsKeypad that sit inside a panning body get a guard. The guard cancels their
/// manipulations and turns off press-and-hold and flicks, so a slight nudge on a key is not taken
/// up as a pan.
/// </summary>
public static class DialogTouch
{
    public static readonly DependencyProperty PanOnlyWhenScrollableProperty =
        DependencyProperty.RegisterAttached("PanOnlyWhenScrollable", typeof(bool), typeof(DialogTouch),
            new PropertyMetadata(false, OnPanOnlyWhenScrollableChanged));

    public static bool GetPanOnlyWhenScrollable(DependencyObject d) => (bool)d.GetValue(PanOnlyWhenScrollableProperty);
    public static void SetPanOnlyWhenScrollable(DependencyObject d, bool value) => d.SetValue(PanOnlyWhenScrollableProperty, value);

    private static void OnPanOnlyWhenScrollableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a ScrollViewer is handled; on any other element the property is stored but has no
        // effect.
        if (d is not ScrollViewer sv) return;
        // Unsubscribing first means setting true twice never doubles the handlers, and setting
        // false leaves none.
        sv.ScrollChanged -= OnScrollChanged;
        sv.SizeChanged -= OnSizeChanged;
        sv.Loaded -= OnLoaded;
        if (e.NewValue is bool on && on)
        {
            sv.ScrollChanged += OnScrollChanged;
            sv.SizeChanged += OnSizeChanged;
            sv.Loaded += OnLoaded;
            // Applies the mode at once, since no scroll or size event may follow if the property
            // is set after layout.
            UpdatePanning(sv);
        }
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only react to THIS viewer's own changes, not a nested viewer's scroll bubbling up.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        // Offset-only scrolls skip the keypad walk; only a change of extent or viewport size can
        // alter overflow.
        UpdatePanning((ScrollViewer)sender,
            refreshKeypads: e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0
                         || e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0);
    }
    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) =>
        // The viewport size changed: re-check whether the content still overflows it.
        UpdatePanning((ScrollViewer)sender, refreshKeypads: true);
    private static void OnLoaded(object sender, RoutedEventArgs e) =>
        // Layout can settle after the ScrollViewer is first loaded; re-check once on the settled layout.
        UpdatePanning((ScrollViewer)sender, refreshKeypads: true);

    /// <summary>
    /// Turns manipulation-panning OFF while the content fits the viewport. It turns panning back ON
    /// once the content overflows vertically. The overflow test keys on <b>scrollable height</b>,
    /// matching <see cref="ScrollChain"/>. When the panning mode changes, or when
    /// <paramref name="refreshKeypads"/> is set, the keypad guards in the subtree are re-applied.
    /// </summary>
    public static void UpdatePanning(ScrollViewer sv, bool refreshKeypads = false)
    {
        // The 0.5 DIP margin treats rounding slack as fitting; a disabled vertical bar never pans,
        // whatever the content height.
        var panning = sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
                      && sv.ScrollableHeight > 0.5
            ? PanningMode.Both
            : PanningMode.None;
        if (sv.PanningMode != panning)
        {
            sv.PanningMode = panning;
            // Guards depend on the body's mode, so a flip in mode must re-decide every keypad
            // below.
            refreshKeypads = true;
        }
        if (refreshKeypads) RefreshKeypads(sv);
    }

    /// <summary>
    /// Walks the subtree and, for every keypad, (re)decides whether the manipulation guard is
    /// needed, via <see cref="InsidePanningBody"/> and <see cref="SetGuard"/>. Both are no-ops
    /// once a keypad is already in the right state.
    /// </summary>
    private static void RefreshKeypads(DependencyObject d)
    {
        int count = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            // A keypad is still walked into, so keypads nested inside keypads are also checked.
            if (child is UIElement el && GetIsKeypad(el)) SetGuard(el, InsidePanningBody(el));
            RefreshKeypads(child);
        }
    }

    /// <summary>Is <paramref name="el"/> inside a ScrollViewer that pans its body (the dialog body)?</summary>
    private static bool InsidePanningBody(DependencyObject el)
    {
        for (var p = VisualTreeHelper.GetParent(el); p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is ScrollViewer sv && GetPanOnlyWhenScrollable(sv) && sv.PanningMode != PanningMode.None) return true;
        return false;
    }

    /// <summary>
    /// Private flag recording that the handlers below are attached, so they are added and removed
    /// exactly once.
    /// </summary>
    private static readonly DependencyProperty IsGuardedProperty =
        DependencyProperty.RegisterAttached("IsGuarded", typeof(bool), typeof(DialogTouch),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsKeypadProperty =
        DependencyProperty.RegisterAttached("IsKeypad", typeof(bool), typeof(DialogTouch),
            new PropertyMetadata(false));

    public static bool GetIsKeypad(DependencyObject d) => (bool)d.GetValue(IsKeypadProperty);
    public static void SetIsKeypad(DependencyObject d, bool value) => d.SetValue(IsKeypadProperty, value);

    /// <summary>
    /// Cancels any manipulation that starts on a guarded keypad element, so a finger's nudge on a
    /// key does not leak up to the dialog as a pan.
    /// </summary>
    private static void OnKeypadManipulationStarting(object? sender, ManipulationStartingEventArgs e)
    {
        e.Cancel();
        e.Handled = true;
    }

    private static void OnKeypadBoundaryFeedback(object? sender, ManipulationBoundaryFeedbackEventArgs e) =>
        e.Handled = true;

    /// <summary>Gives an IsKeypad element the DialogTouch manipulation guard (or removes it).</summary>
    private static void SetGuard(UIElement el, bool on)
    {
        // Returning early keeps handlers from being added twice when RefreshKeypads runs again.
        if (IsKeypadGuarded(el) == on) return;
        if (!on)
        {
            el.ManipulationStarting -= OnKeypadManipulationStarting;
            el.ManipulationBoundaryFeedback -= OnKeypadBoundaryFeedback;
            // ClearValue restores whatever the element had locally or by style, rather than
            // forcing false.
            el.ClearValue(UIElement.IsManipulationEnabledProperty);
            el.ClearValue(Stylus.IsPressAndHoldEnabledProperty);
            el.ClearValue(Stylus.IsFlicksEnabledProperty);
            el.ClearValue(IsGuardedProperty);
            return;
        }
        el.SetValue(IsGuardedProperty, true);
        // Manipulation must be enabled for ManipulationStarting to fire at all, and so for the
        // cancel to happen.
        el.IsManipulationEnabled = true;
        el.ManipulationStarting += OnKeypadManipulationStarting;
        el.ManipulationBoundaryFeedback += OnKeypadBoundaryFeedback;
        // Keep a press from being promoted to a press-and-hold or a flick.
        Stylus.SetIsPressAndHoldEnabled(el, false);
        Stylus.SetIsFlicksEnabled(el, false);
    }

    public static bool IsKeypadGuarded(DependencyObject d) => (bool)d.GetValue(IsGuardedProperty);
}
