/*
 * Holds one part of a split bill: its number, label, amount and line selections. These are fixed
 * at construction, while observable paid and selected flags let the view track which parts are
 * settled or chosen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvotec.Pos.Contracts.Orders;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels;

/// <summary>Bölünmüş hesabın bir parçası.</summary>
public sealed partial class SplitPartViewModel : ObservableObject
{
    /// <summary>
    /// All values are stored as given, with no validation or copying of the lines list.
    /// </summary>
    public SplitPartViewModel(int no, string label, decimal amount, IReadOnlyList<LineSelectionDto> lines)
    {
        No = no;
        Label = label;
        Amount = amount;
        Lines = lines;
    }

    public int No { get; }
    public string Label { get; }
    public decimal Amount { get; }
    public string AmountText => Money.Format(Amount, "TRY");
    public IReadOnlyList<LineSelectionDto> Lines { get; }

    /// <summary>Bu parça zaten alınmış.</summary>
    [ObservableProperty] private bool _isPaid;

    /// <summary>Kullanıcı şu an ödeyeceğim diye bunu seçti.</summary>
    [ObservableProperty] private bool _isSelected;
}
