/*
 * Declares the observable saved decision, linked item name and current choice of SetupProductRow,
 * whose generated change hooks live alongside that class. It also defines a category header that
 * groups product rows and can set one choice on all of them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Contracts.Inventory;

namespace Galvotec.Pos.Desktop.ViewModels.Inventory;

public sealed partial class SetupProductRow
{
    [ObservableProperty] private StockSetupChoice _savedChoice;
    [ObservableProperty] private string? _linkedItemName;
    [ObservableProperty] private StockSetupChoice _choice;
}

/// <summary>Kategori başlığı — "İçecekler", "Burger Seçeneği".</summary>
public sealed partial class SetupCategoryRow : ObservableObject
{
    public SetupCategoryRow(string name, IReadOnlyList<SetupProductRow> products)
    {
        Name = name;
        Products = products;
    }

    public string Name { get; }
    public string CountText => $"{Products.Count} ürün";

    public IReadOnlyList<SetupProductRow> Products { get; }

    [RelayCommand]
    private void SetAll(StockSetupChoice choice)
    {
        // Locked rows are skipped. Choice is set directly, bypassing Pick, so IsExpanded stays as
        // it was while OnChoiceChanged still runs.
        foreach (var p in Products.Where(p => p.CanChoose)) p.Choice = choice;
    }
}
