/*
 * A WPF panel lays tab buttons out in one row and, when width runs short, shows a child marked as
 * the overflow button; clicking it opens a popup that lists the hidden tabs as plain buttons.
 * MeasureOverride splits the visible tabs into _shown and _overflow with FitCount, and
 * ArrangeOverride reads those lists and _more, so arrange depends on the last measure pass. The
 * popup is rebuilt on every click from _overflow, copying each hidden tab's automation name,
 * command and parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// One row of tabs that drops whole tabs, right to left, into an overflow
/// button when the window gets narrower. Each tab keeps its own design.
///
/// Children are measured with unlimited width, so the panel knows what each tab
/// needs. It then works out which tabs fit and asks only for their room plus
/// the overflow button, so it never pushes later siblings off screen.
/// Arrange gives each shown tab the full slot it asked for.
/// </summary>
public sealed class AppBarTabsPanel : Panel
{
    /// <summary>
    /// Used as the automation name of the popup's border.
    /// </summary>
    public const string MoreText = "Diğer";

    /// <summary>
    /// Marks the child that acts as the overflow button; AffectsMeasure means setting it re-runs
    /// the split.
    /// </summary>
    public static readonly DependencyProperty IsOverflowButtonProperty =
        DependencyProperty.RegisterAttached(
            "IsOverflowButton", typeof(bool), typeof(AppBarTabsPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static bool GetIsOverflowButton(DependencyObject element) =>
        (bool)element.GetValue(IsOverflowButtonProperty);

    public static void SetIsOverflowButton(DependencyObject element, bool value) =>
        element.SetValue(IsOverflowButtonProperty, value);

    /// <summary>
    /// Both lists are refilled in child order on every measure pass, and arrange relies on them.
    /// </summary>
    private readonly List<UIElement> _shown = [];
    private readonly List<UIElement> _overflow = [];
    /// <summary>
    /// Reset on each measure; if several children carry the flag, the last one wins because the
    /// loop overwrites it.
    /// </summary>
    private UIElement? _more;
    /// <summary>
    /// Kept so a new open can close the old popup and so item clicks can close it.
    /// </summary>
    private Popup? _popup;

    public AppBarTabsPanel()
    {
        // Click bubbles up from every child button, so OnClick has to filter for the overflow
        // button.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnClick));
    }

    internal IReadOnlyList<UIElement> ShownTabs => _shown;
    internal IReadOnlyList<UIElement> OverflowTabs => _overflow;
    /// <summary>
    /// True only when tabs were pushed out and an overflow child exists.
    /// </summary>
    internal bool IsOverflowing => _overflow.Count > 0 && _more is not null;
    /// <summary>
    /// The sum of every visible tab's width, whether or not the tabs fit.
    /// </summary>
    internal double FullWidth { get; private set; }

    /// <summary>
    /// How many tabs we can show in this much room. Pure, so it can be tested
    /// without a window.
    /// </summary>
    internal static int FitCount(IReadOnlyList<double> widths, double available, double moreWidth)
    {
        var sum = 0.0;
        foreach (var width in widths) sum += width;
        // With unlimited width, or when everything fits within half a pixel of rounding, every tab
        // is shown and no room is kept for the button; widths 100, 120, 80 with 300.4 available
        // give 3.
        if (double.IsInfinity(available) || sum <= available + 0.5) return widths.Count;

        // Otherwise the button's width is reserved first: widths 100, 120, 80, available 250,
        // button 40 give a budget of 210, so 100 fits and 220 does not, which gives 1.
        var budget = available - moreWidth;
        var count = 0;
        var used = 0.0;
        while (count < widths.Count && used + widths[count] <= budget + 0.5)
        {
            used += widths[count];
            count++;
        }
        return count;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unlimited width makes DesiredSize each child's natural width, while the height limit is
        // kept.
        var childAvailable = new Size(double.PositiveInfinity, availableSize.Height);
        var tabs = new List<UIElement>();
        var widths = new List<double>();
        var maxHeight = 0.0;
        // Cleared so that a removed overflow button is not remembered.
        _more = null;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childAvailable);
            // The height covers every child, the overflow button included; collapsed children
            // report zero size.
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);

            // The flag is checked before Visibility, so a collapsed overflow button still becomes
            // _more, and it is never counted as a tab.
            if (GetIsOverflowButton(child)) { _more = child; continue; }
            if (child.Visibility == Visibility.Collapsed) continue;

            tabs.Add(child);
            widths.Add(child.DesiredSize.Width);
        }

        FullWidth = widths.Sum();

        // Without an overflow button, every tab is shown even when the row is too wide.
        var shown = _more is null
            ? tabs.Count
            : FitCount(widths, availableSize.Width, _more.DesiredSize.Width);

        _shown.Clear();
        _shown.AddRange(tabs.Take(shown));
        _overflow.Clear();
        _overflow.AddRange(tabs.Skip(shown));

        // The button's width counts only when something overflowed, so the panel can ask for less
        // than it was offered.
        var used = widths.Take(shown).Sum() + (IsOverflowing ? _more!.DesiredSize.Width : 0);
        return new Size(used, maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Tabs that are not shown get a zero-size slot instead of having their Visibility changed.
        var hidden = new Rect(0, 0, 0, 0);
        var x = 0.0;

        foreach (UIElement child in InternalChildren)
        {
            if (ReferenceEquals(child, _more)) continue;
            if (_shown.Contains(child))
            {
                // Each shown tab gets its measured width and the full final height, and x moves
                // left to right in child order.
                child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
                x += child.DesiredSize.Width;
            }
            else
            {
                child.Arrange(hidden);
            }
        }

        // The button sits right after the last shown tab, or is hidden when nothing overflows.
        _more?.Arrange(IsOverflowing
            ? new Rect(x, 0, _more.DesiredSize.Width, finalSize.Height)
            : hidden);

        return finalSize;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // Only a Click raised by the overflow button itself is taken; Clicks from tabs pass
        // through untouched.
        if (_more is null || !ReferenceEquals(e.OriginalSource, _more)) return;
        e.Handled = true;
        OpenOverflow();
    }

    private void OpenOverflow()
    {
        // The old popup closes first, so the new one shows the current _overflow.
        if (_popup is not null) _popup.IsOpen = false;

        var stack = new StackPanel();
        foreach (var item in BuildOverflowItems())
        {
            stack.Children.Add(item);
        }

        // Resource references let the popup follow theme changes at runtime.
        var border = new Border { Child = stack, MinWidth = 220, Padding = new Thickness(0, 4, 0, 4) };
        border.SetResourceReference(Border.BackgroundProperty, "B.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "B.BorderStrong");
        border.SetResourceReference(Border.BorderThicknessProperty, "Border.Thin");
        border.SetResourceReference(TextElement.FontFamilyProperty, "Font.Ui");
        border.SetResourceReference(TextElement.FontSizeProperty, "FontSize.Body");
        border.SetResourceReference(TextElement.ForegroundProperty, "B.Text");
        AutomationProperties.SetName(border, MoreText);

        // StaysOpen false closes the popup when the user clicks outside it.
        _popup = new Popup
        {
            Child = border,
            PlacementTarget = _more,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = false
        };
        _popup.IsOpen = true;
    }

    internal IReadOnlyList<Button> BuildOverflowItems()
    {
        var items = new List<Button>();
        // Only overflow tabs that derive from ButtonBase become items; any other child is skipped.
        foreach (var tab in _overflow.OfType<ButtonBase>())
        {
            var name = AutomationProperties.GetName(tab);
            // The label is the tab's automation name, and a tooltip that is not a string is
            // dropped.
            var item = new Button
            {
                Content = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center },
                Command = tab.Command,
                CommandParameter = tab.CommandParameter,
                ToolTip = tab.ToolTip as string,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0),
                Padding = new Thickness(16, 0, 16, 0)
            };
            item.SetResourceReference(FrameworkElement.StyleProperty, "Btn.Ghost");
            item.SetResourceReference(FrameworkElement.MinHeightProperty, "Size.Touch");
            AutomationProperties.SetName(item, name);
            // A tab whose Tag equals "Active" is shown in semibold.
            if (Equals(tab.Tag, "Active")) item.FontWeight = FontWeights.SemiBold;

            // The item's Command still runs on click, and this handler only closes the popup.
            item.Click += (_, _) =>
            {
                if (_popup is not null) _popup.IsOpen = false;
            };
            items.Add(item);
        }
        return items;
    }
}
