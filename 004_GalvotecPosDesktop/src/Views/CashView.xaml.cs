/*
 * Code-behind for a view whose reports popup closes once any of its menu entries is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views;

public partial class CashView : UserControl
{
    public CashView()
    {
        InitializeComponent();
    }

    private void ReportsMenu_Click(object sender, RoutedEventArgs e)
    {
        ReportsMenuPopup.IsOpen = false;
    }
}
