using System.Windows.Controls;
using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views;

/// <summary>
/// Order screen. The codebehind provides the two behaviours a keyboard-less touch cashier
/// depends on — keep the barcode box focused so an attached scanner (HID wedge) just
/// works, and keep the selected cart line on screen as lines are added.
///
/// The focus has to be put back deliberately: after a button tap or a numpad confirm
/// focus stays elsewhere, so the next scan would otherwise type into nothing.
/// </summary>
public partial class OrderView
{
    private OrderViewModel? _vm;

    public OrderView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Lines added to the cart and selected are brought into view as the selection moves.
        LinesList.SelectionChanged += (_, _) => ScrollSelectedIntoView();
    }

    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model keeps a replaced one from still moving focus here.
        if (_vm is not null) _vm.FocusSearchRequested -= OnFocusSearch;
        _vm = DataContext as OrderViewModel;
        if (_vm is not null) _vm.FocusSearchRequested += OnFocusSearch;
    }

    private void ScrollSelectedIntoView()
    {
        var selected = LinesList.SelectedItem;
        if (selected is null) return;

        // Deferred until layout has run, so the list scrolls within its final size.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => LinesList.ScrollIntoView(selected));
    }

    private void OnFocusSearch(object? sender, System.EventArgs e)
    {
        // Keyboard.Focus sets keyboard focus explicitly, since Focus alone may give only logical
        // focus within a focus scope.
        SearchBox.Focus();
        System.Windows.Input.Keyboard.Focus(SearchBox);
        // Selecting the text lets the next scan replace the previous code instead of appending to
        // it.
        SearchBox.SelectAll();
    }
}
