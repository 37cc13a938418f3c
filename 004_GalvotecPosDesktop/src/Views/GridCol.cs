/*
 * Turns a GridView column marked Right into a right-aligned numeric column. It applies a
 * right-aligned header style from application resources. It then moves the column's
 * DisplayMemberBinding into a cell template whose TextBlock is right-aligned, trims with an
 * ellipsis and uses tabular numerals. If the binding is not set yet, it waits for the column's
 * property-changed notice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached visuals for GridView columns: a right-aligned numeric cell (TextBlock with tabular
/// numerals) + right-aligned header. Usage:
///   &lt;GridViewColumn View:GridCol.Right="True" DisplayMemberBinding="{Binding Rate, StringFormat=0.00}"/&gt;
/// </summary>
public static class GridCol
{
    public static readonly DependencyProperty RightProperty =
        DependencyProperty.RegisterAttached("Right", typeof(bool), typeof(GridCol),
            new PropertyMetadata(false, OnRightChanged));

    public static bool GetRight(DependencyObject o) => (bool)o.GetValue(RightProperty);
    public static void SetRight(DependencyObject o, bool value) => o.SetValue(RightProperty, value);

    private static void OnRightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a true value on a GridViewColumn acts; setting Right back to false undoes nothing.
        if (d is not GridViewColumn column || e.NewValue is not true) return;
        // The header style is optional: without a resource named GridHeader.Right, the header
        // keeps its style.
        if (System.Windows.Application.Current?.TryFindResource("GridHeader.Right") is Style s)
            column.HeaderContainerStyle = s;
        if (column.DisplayMemberBinding is not null) Convert(column);
        else ((System.ComponentModel.INotifyPropertyChanged)column).PropertyChanged += OnColumnPropertyChanged; // binding may be set after this property
    }

    private static void OnColumnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Waits for a non-null binding, then unsubscribes, so conversion runs once per column.
        if (sender is not GridViewColumn column || e.PropertyName != nameof(GridViewColumn.DisplayMemberBinding) ||
            column.DisplayMemberBinding is null) return;
        ((System.ComponentModel.INotifyPropertyChanged)column).PropertyChanged -= OnColumnPropertyChanged;
        Convert(column);
    }

    private static void Convert(GridViewColumn column)
    {
        // Reusing the column's own binding carries its path and StringFormat into the cell.
        var binding = column.DisplayMemberBinding!;
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, binding);
        factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // Tabular numerals give every digit the same width, so figures line up down the column.
        factory.SetValue(System.Windows.Documents.Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
        var template = new DataTemplate { VisualTree = factory };
        template.Seal();
        column.CellTemplate = template;
        // GridView uses DisplayMemberBinding over CellTemplate when both are set, so it must be
        // cleared.
        column.DisplayMemberBinding = null;
    }
}
