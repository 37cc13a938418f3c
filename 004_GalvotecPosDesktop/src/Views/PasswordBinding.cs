using System.Windows;
using System.Windows.Controls;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// <see cref="PasswordBox.Password"/> is not a dependency property and cannot be bound
/// directly. This attached property bridges it so the login popup stays MVVM-clean while
/// the password is masked.
/// </summary>
public static class PasswordBinding
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached(
            "Password", typeof(string), typeof(PasswordBinding),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordChanged));

    /// <summary>
    /// Set while the box pushes its own edit into the binding, so the change callback does not
    /// write it back.
    /// </summary>
    private static readonly DependencyProperty UpdatingProperty =
        DependencyProperty.RegisterAttached(
            "Updating", typeof(bool), typeof(PasswordBinding));

    public static string? GetPassword(DependencyObject d) => (string?)d.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject d, string? value) => d.SetValue(PasswordProperty, value);

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;

        // Unhook while setting Password, so that assignment does not fire OnBoxChanged and loop;
        // the handler is attached by the first value set.
        box.PasswordChanged -= OnBoxChanged;
        // Only push values that came from the binding, not echoes of the box's own edits.
        if (!(bool)box.GetValue(UpdatingProperty) && box.Password != (string?)e.NewValue)
            box.Password = (string?)e.NewValue ?? string.Empty;
        box.PasswordChanged += OnBoxChanged;
    }

    private static void OnBoxChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;

        box.SetValue(UpdatingProperty, true);
        SetPassword(box, box.Password);
        box.SetValue(UpdatingProperty, false);
    }
}
