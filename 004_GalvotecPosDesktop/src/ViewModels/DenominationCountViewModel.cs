/*
 * Tracks how many pieces of one currency denomination were counted and exposes its label, coin
 * flag and subtotal. Every count change, whether from the increase or decrease commands or a
 * direct set, invokes the callback passed in so an owner can recompute totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels;

public sealed partial class DenominationCountViewModel : ObservableObject
{
    private readonly Action _changed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubtotalText), nameof(Subtotal))]
    private int _count;

    public DenominationCountViewModel(decimal denomination, Action changed)
    {
        Denomination = denomination;
        _changed = changed;
    }

    partial void OnCountChanged(int value)
    {
        // A negative count is reset to 0, which re-enters this handler, so the callback runs
        // twice.
        if (value < 0)
            Count = 0;
        _changed.Invoke();
    }

    public decimal Denomination { get; }
    /// <summary>
    /// For example, 0.5 becomes "50 kr" and 200 becomes "200 ₺".
    /// </summary>
    public string Label => Denomination >= 1m ? $"{Denomination:0} ₺" : $"{Denomination * 100:0} kr";
    public bool IsCoin => Denomination < 5m;
    public decimal Subtotal => Denomination * Count;
    public string SubtotalText => Money.Format(Subtotal, "TRY");

    [RelayCommand]
    private void Increase()
    {
        Count++;
    }

    [RelayCommand]
    private void Decrease()
    {
        if (Count > 0)
            Count--;
    }
}
