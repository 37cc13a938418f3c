/*
 * Only loads the view's markup; there is no other code-behind logic.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView() => InitializeComponent();
}
