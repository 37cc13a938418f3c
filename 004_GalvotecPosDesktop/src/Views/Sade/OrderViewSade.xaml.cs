using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Galvotec.Pos.Desktop.ViewModels;

namespace Galvotec.Pos.Desktop.Views.Sade;

public partial class OrderViewSade : UserControl
{
    private OrderViewModel? _vm;

    public OrderViewSade()
    {
        InitializeComponent();
        this.DataContextChanged += OnDataContextChanged;
        LinesList.SelectionChanged += (_, _) => ScrollSelectedIntoView();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous view model first so a replaced DataContext does not keep
        // this view alive or focus it twice.
        if (_vm is not null) _vm.FocusSearchRequested -= OnFocusSearch;
        _vm = DataContext as OrderViewModel;
        if (_vm is not null) _vm.FocusSearchRequested += OnFocusSearch;
    }

    private void ScrollSelectedIntoView()
    {
        // Nothing to scroll when the selection is cleared.
        if (LinesList.SelectedItem is not { } item) return;
        // VirtualizingStackPanel öğeleri geri dönüştürür; seçili satırın görünür bölgeye
        // kaydırılması gerekir. Layout turu bitmeden kaydırma geçersiz olabilir →
        // Loaded önceliğinde planla.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => LinesList.ScrollIntoView(item));
    }

    private void OnFocusSearch(object? sender, EventArgs e)
    {
        // Fokus arama kutusuna verilir ve mevcut metin seçilir.
        SearchBox.Focus();
        // Keyboard.Focus also moves keyboard focus when the logical focus call alone leaves it
        // elsewhere.
        Keyboard.Focus(SearchBox);
        SearchBox.SelectAll();
    }

    private void OnMoreItemClick(object sender, RoutedEventArgs e)
    {
        // Menü tek kullanımlık: bir eyleme tıklanınca Popup kapanır.
        if (_vm is not null) _vm.IsMoreOpen = false;
    }
}
