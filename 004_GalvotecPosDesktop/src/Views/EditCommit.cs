using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached behavior that commits a text box's value when the operator's typing ends. That is the
/// Enter key or keyboard focus loss, rather than every keystroke. The Text binding is pushed to
/// its source first, then the command runs with the box's DataContext.
/// Usage: &lt;TextBox View:EditCommit.Command="{Binding FormatQtyCommand}"/&gt;. The command runs
/// once per commit and receives the box's DataContext as its parameter.
/// </summary>
public static class EditCommit
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(EditCommit), new PropertyMetadata(null, OnCommandChanged));

    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject d, ICommand? value) => d.SetValue(CommandProperty, value);

    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        box.KeyDown -= OnKeyDown;
        box.LostKeyboardFocus -= OnLostFocus;
        // A null command leaves the box with no handlers, so nothing commits.
        if (e.NewValue is null) return;
        box.KeyDown += OnKeyDown;
        box.LostKeyboardFocus += OnLostFocus;
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        // Marking Enter handled keeps it from reaching default buttons or an AcceptsReturn box.
        e.Handled = true;
        Execute(box);
        box.SelectAll();  // box kept focused — a second Enter re-commits on the current DataContext even if the typed value was unchanged
    }

    private static void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box) Execute(box);
    }

    private static void Execute(TextBox box)
    {
        // Push the typed text to the source before the command reads it.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        var cmd = GetCommand(box);
        // The command runs only if CanExecute is true for the DataContext, so a disabled command
        // skips the commit silently.
        if (cmd?.CanExecute(box.DataContext) == true) cmd.Execute(box.DataContext);
    }
}
