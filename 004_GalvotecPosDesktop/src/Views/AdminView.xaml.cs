using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Interaction logic for AdminView.xaml
/// </summary>
public partial class AdminView : UserControl
{
    public AdminView()
    {
        // Loads the markup; the view has no code-behind logic.
        InitializeComponent();
    }
}
