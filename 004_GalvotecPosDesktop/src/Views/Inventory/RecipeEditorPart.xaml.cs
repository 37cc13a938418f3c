/*
 * Code-behind for the recipe editor control, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views.Inventory;

public partial class RecipeEditorPart : UserControl
{
    public RecipeEditorPart()
    {
        InitializeComponent();
    }
}
