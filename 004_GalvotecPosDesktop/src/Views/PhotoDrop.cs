/*
 * Makes any element a file drop target through an attached bool property: turning it on sets
 * AllowDrop and hooks DragOver and Drop, and a dropped file is passed to the element's
 * ProductPhotoEditor data context as the product's photo.
 */
using System.Windows;
using Galvotec.Pos.Desktop.ViewModels.Admin;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Attached drop target: lets an element whose data context is a
/// <see cref="ProductPhotoEditor"/> accept a dropped file as the product's photo.
/// </summary>
public static class PhotoDrop
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(PhotoDrop),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool value) => o.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement el) return;
        // Handlers are removed before being re-added, so setting true twice never subscribes
        // twice.
        el.DragOver -= OnDragOver;
        el.Drop     -= OnDrop;
        el.AllowDrop = e.NewValue is true;
        if (e.NewValue is not true) return;
        el.DragOver += OnDragOver;
        el.Drop     += OnDrop;
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only when the drag carries file paths.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private static async void OnDrop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not ProductPhotoEditor ed) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;

        // Handled is set before the product check, so a drop without a product id is consumed
        // silently.
        e.Handled = true;
        if (!ed.ProductId.HasValue) return;
        // Only the first dropped file is used.
        await ed.UseFileAsync(paths[0]);
    }
}
