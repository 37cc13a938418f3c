/*
 * Code-behind for the lock screen that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

public partial class LockView : UserControl
{
    public LockView()
    {
        InitializeComponent();
    }
}
