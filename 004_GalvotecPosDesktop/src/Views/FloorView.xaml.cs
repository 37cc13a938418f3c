/*
 * Code-behind for the floor screen that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

public partial class FloorView : UserControl
{
    public FloorView() => InitializeComponent();
}
