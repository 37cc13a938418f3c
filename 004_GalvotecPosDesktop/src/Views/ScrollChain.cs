using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached behavior: forwards wheel and touch-drag scrolling from an inner area up to the nearest
/// ancestor ScrollViewer that can still move in that direction. It works for nested viewers, such
/// as a dialog body around a list. It walks the ancestors by ScrollViewer rather than holding a
/// reference to any one host.
///
/// While the innermost viewer can still move, it keeps the gesture. Once it has bottomed out, the
/// gesture goes to the nearest outer viewer, up to the viewer the behavior is set on. The wheel is
/// watched in the preview (tunnel) phase. Touch uses the manipulation delta, and boundary feedback
/// is suppressed so the window does not bounce.
/// </summary>
public static class ScrollChain
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ScrollChain),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// With a standard notch of 120 units, one notch moves 48 DIPs; a delta of 240 moves 96.
    /// </summary>
    private const double WheelStep = 48; // DIPs per 120 wheel units.

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        sv.PreviewMouseWheel -= OnPreviewMouseWheel;
        // The delegate is a stored field so RemoveHandler gets the same instance that AddHandler
        // registered.
        sv.RemoveHandler(UIElement.ManipulationDeltaEvent, DeltaHandler);
        sv.ManipulationBoundaryFeedback -= OnBoundaryFeedback;
        if (e.NewValue is bool on && on)
        {
            sv.PreviewMouseWheel += OnPreviewMouseWheel;
            // handledEventsToo is true because inner viewers mark manipulation deltas handled
            // before they bubble here.
            sv.AddHandler(UIElement.ManipulationDeltaEvent, DeltaHandler, true);
            sv.ManipulationBoundaryFeedback += OnBoundaryFeedback;
        }
    }

    private static readonly EventHandler<ManipulationDeltaEventArgs> DeltaHandler = OnManipulationDelta;

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer sv || e.Delta == 0) return;
        var chain = Chain(e.OriginalSource as DependencyObject, sv);
        // With one viewer in the chain, or an inner viewer that can still move, the normal wheel
        // handling runs untouched.
        if (chain.Count < 2 || CanScroll(chain[0], e.Delta)) return;
        var target = chain.Skip(1).FirstOrDefault(cand => CanScroll(cand, e.Delta));
        if (target is null) return;
        // A positive delta (wheel up) lowers the offset, matching the sign CanScroll uses.
        target.ScrollToVerticalOffset(target.VerticalOffset - e.Delta / 120.0 * WheelStep);
        e.Handled = true;
    }

    private static void OnManipulationDelta(object? sender, ManipulationDeltaEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        var dy = e.DeltaManipulation.Translation.Y;
        if (Math.Abs(dy) < 0.01) return;
        // The manipulation container is preferred, since it is the element the touch gesture
        // started on.
        var chain = Chain(e.ManipulationContainer as DependencyObject ?? e.OriginalSource as DependencyObject, sv);
        if (chain.Count < 2) return;
        if (CanScroll(chain[0], dy)) return;
        var target = chain.Skip(1).FirstOrDefault(cand => CanScroll(cand, dy));
        target?.ScrollToVerticalOffset(target.VerticalOffset - dy);
    }

    private static void OnBoundaryFeedback(object? sender, ManipulationBoundaryFeedbackEventArgs e) =>
        e.Handled = true;

    /// <summary>Source → outer, bounded at the host ScrollViewer (later ancestors never join).</summary>
    private static List<ScrollViewer> Chain(DependencyObject? source, ScrollViewer outer)
    {
        var chain = new List<ScrollViewer>();
        DependencyObject? node = source;
        while (node is not null)
        {
            if (node is ScrollViewer shown && shown.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                chain.Add(shown);
            if (ReferenceEquals(node, outer)) return chain;
            // Logical parents bridge content elements such as Run that have no visual parent.
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        // Returning only outer gives a count of 1, so both handlers leave the event alone.
        return new List<ScrollViewer> { outer }; // source not under outer: degrade to plain scroll.
    }

    private static bool CanScroll(ScrollViewer sv, double delta) =>
        sv.ScrollableHeight > 0.5 && (delta > 0 ? sv.VerticalOffset > 0.5 : sv.VerticalOffset < sv.ScrollableHeight - 0.5);
}

/// <summary>
/// Converter: adds an offset to a size and clamps the result to a range. The ConverterParameter is
/// "offset min max". A missing or non-finite value yields max.
/// </summary>
public sealed class DialogFillConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Each part must parse as invariant-culture double; fewer than three parts throws at the
        // indexing below.
        var vals = (parameter as string ?? "0 0 100000").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        double offset = vals[0], min = vals[1], max = vals[2];
        // Returning max lets an unmeasured size, such as an infinite available height, fill to the
        // cap.
        if (value is not double d || double.IsInfinity(d) || double.IsNaN(d)) return max;
        return Math.Clamp(d + offset, min, max);
    }
    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
