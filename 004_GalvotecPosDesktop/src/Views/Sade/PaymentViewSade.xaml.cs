/*
 * Code-behind for PaymentViewSade; it only loads the XAML markup.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Sade;

public partial class PaymentViewSade : UserControl
{
    public PaymentViewSade() => InitializeComponent();
}
