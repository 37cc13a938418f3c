/*
 * Relabels and formats the columns a DataGrid generates from a DataView. Headers come from the
 * DataTable captions, and decimal text columns are formatted and right-aligned.
 */
using System.Windows.Controls;
using Galvotec.Pos.Desktop.Resources;

namespace Galvotec.Pos.Desktop.Views;

public partial class ReportsView : UserControl
{
    public ReportsView() => InitializeComponent();

    private void OnProductColumnGenerating(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Skips the column unless the grid shows a DataView whose table has a column with this
        // property name.
        if (sender is not DataGrid { ItemsSource: System.Data.DataView view } ||
            !view.Table!.Columns.Contains(e.PropertyName))
            return;
        var source = view.Table.Columns[e.PropertyName];
        e.Column.Header = source.Caption;
        if (source.DataType != typeof(decimal) || e.Column is not DataGridTextColumn textColumn)
        {
            // Columns that are not decimal text columns only get a minimum width, which is wider
            // for "p".
            e.Column.MinWidth = e.PropertyName == "p" ? 220 : 140;
            return;
        }
        if (textColumn.Binding is System.Windows.Data.Binding binding)
            binding.StringFormat = "#,0.###";
        textColumn.ElementStyle = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock))
        {
            Setters =
            {
                new System.Windows.Setter(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                    System.Windows.HorizontalAlignment.Right)
            }
        };
        textColumn.MinWidth = 96;
        if (e.PropertyName == "t")
            textColumn.FontWeight = System.Windows.FontWeights.SemiBold;
    }
}
