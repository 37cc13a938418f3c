/*
 * Code-behind for ExecReportsHostView; it only loads the XAML markup.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Reports;

public partial class ExecReportsHostView : UserControl
{
    public ExecReportsHostView() => InitializeComponent();
}
