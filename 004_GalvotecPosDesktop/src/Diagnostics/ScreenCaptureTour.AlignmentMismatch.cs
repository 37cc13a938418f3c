/*
 * Declares a private record nested in the partial ScreenCaptureTour class, holding one comparison
 * for a screen between two values named A and B: a top difference, a bottom difference, a height
 * for each and a Shift flag.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Galvotec.Pos.Desktop.ViewModels;
using Galvotec.Pos.Desktop.ViewModels.Admin;
using Galvotec.Pos.Desktop.ViewModels.Inventory;
using Galvotec.Pos.Desktop.ViewModels.Promotions;
using Galvotec.Pos.Desktop.ViewModels.Stock;
using Galvotec.Pos.Desktop.Views;
using Galvotec.Pos.Contracts.Auth;
using Galvotec.Pos.Contracts.Cash;
using Galvotec.Pos.Contracts.Delivery;
using Galvotec.Pos.Contracts.MenuBoard;
using Galvotec.Pos.Contracts.Menu;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Contracts.Promotions;
using Galvotec.Pos.Contracts.Users;
using Galvotec.Pos.Contracts.Inventory;
using Galvotec.Pos.Contracts.Floor;
using Galvotec.Pos.Contracts.Licensing;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using Button = System.Windows.Controls.Button;
using Slider = System.Windows.Controls.Slider;
using ComboBox = System.Windows.Controls.ComboBox;
using Border = System.Windows.Controls.Border;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;

using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Brush = System.Windows.Media.Brush;

namespace Galvotec.Pos.Desktop.Diagnostics;

public sealed partial class ScreenCaptureTour
{
    /// <summary>
    /// As a positional record it gets init-only properties from its parameters, value equality over
    /// all eight members and a ToString listing each one, so two instances with equal screen,
    /// names, differences, heights and flag compare equal.
    /// </summary>
    private sealed record AlignmentMismatch(string Screen, string A, string B, double TopDiff, double BottomDiff, double HeightA, double HeightB, bool Shift);
}
