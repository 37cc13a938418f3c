/*
 * Filters a fixed list of open orders on the client and lets the user pick one. Each Search change
 * rebuilds Results from the full list through OrderSearch.Filter and then raises IsEmpty. Picking
 * an order, or pressing Enter when exactly one order matches, closes the dialog with that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Açık adisyonlarda arama + seçim. Arama istemci tarafında
/// (OrderSearch.Filter).
/// </summary>
public sealed partial class OrderSearchDialogViewModel : DialogViewModel<OrderSummaryDto>
{
    private readonly IReadOnlyList<OrderSummaryDto> _orders;

    public ObservableCollection<OrderSummaryDto> Results { get; } = new();

    [ObservableProperty] private string _search;

    public OrderSearchDialogViewModel(IReadOnlyList<OrderSummaryDto> orders, string? initialSearch = null)
        : base("Adisyon bul")
    {
        _orders = orders;
        // The backing field is set directly, so OnSearchChanged does not run; Refresh is called
        // explicitly after it.
        _search = initialSearch ?? string.Empty;
        Refresh();
    }

    public bool IsEmpty => Results.Count == 0;

    partial void OnSearchChanged(string value) => Refresh();

    private void Refresh()
    {
        // Clearing and re-adding keeps the same collection instance that the view is bound to.
        Results.Clear();
        foreach (var o in OrderSearch.Filter(_orders, Search))
            Results.Add(o);
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void Pick(OrderSummaryDto? order)
    {
        // A null pick is ignored and the dialog stays open.
        if (order is not null) Close(order);
    }

    /// <summary>Enter → tek sonuç varsa onu seç.</summary>
    public override void Accept()
    {
        // With zero or several matches, Enter does nothing.
        if (Results.Count == 1) Close(Results[0]);
    }
}
