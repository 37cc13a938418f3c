using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached: when a bool binding flips to true, keyboard focus moves to this element. A TextBox
/// also selects its text. Bound to a dialog's IsOpen, this gives focus and select-all on each
/// open. Focus is deferred to the dispatcher, so it happens after the element is realized. The
/// element may have just become visible through the same binding.
/// </summary>
public static class FocusOn
{
    public static readonly DependencyProperty WhenProperty =
        DependencyProperty.RegisterAttached("When", typeof(bool), typeof(FocusOn),
            new PropertyMetadata(false, OnWhenChanged));

    public static bool GetWhen(DependencyObject d) => (bool)d.GetValue(WhenProperty);
    public static void SetWhen(DependencyObject d, bool value) => d.SetValue(WhenProperty, value);

    private static void OnWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true acts; going false leaves focus where it is.
        if (e.NewValue is not true || d is not UIElement element) return;

        // Input priority runs after pending layout and render, once the element can take focus.
        element.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            element.Focus();
            // Both calls are made: Focus sets logical focus, and Keyboard.Focus makes sure
            // keyboard focus follows.
            Keyboard.Focus(element);
            if (element is TextBox box)
                box.SelectAll();
        });
    }
}
