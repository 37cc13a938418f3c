using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Payment screen. The view has no codebehind logic.
/// </summary>
public partial class PaymentView : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML alone.
    /// </summary>
    public PaymentView()
    {
        InitializeComponent();
    }
}
