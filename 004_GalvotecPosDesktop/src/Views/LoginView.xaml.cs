/*
 * Code-behind for the login screen that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
