/*
 * Code-behind for ExecFilterBarView; it only loads the XAML markup.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Reports;

public partial class ExecFilterBarView : UserControl
{
    public ExecFilterBarView() => InitializeComponent();
}
