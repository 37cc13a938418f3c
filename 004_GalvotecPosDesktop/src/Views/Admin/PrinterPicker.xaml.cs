/*
 * Code-behind for the printer picker control, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Admin;

public partial class PrinterPicker : UserControl
{
    public PrinterPicker()
    {
        InitializeComponent();
    }
}
