/*
 * Offers guest numbers 0 to count as buttons, with 0 as the shared "Ortak" slot, and closes with
 * the picked number via the Choose command or a single typed digit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Galvotec.Pos.Desktop.Domain;

namespace Galvotec.Pos.Desktop.ViewModels.Dialogs;

/// <summary>
/// Kişi numarası seçimi: 0 ortaktır. Seçenekler düğme olarak gösterilir;
/// tek rakam tuşu da doğrudan seçer.
/// </summary>
public sealed partial class GuestDialogViewModel : DialogViewModel<int?>
{
    public GuestDialogViewModel(string title, int? current, int count = 12) : base(title)
    {
        // Null becomes 0, so the shared option is highlighted when no guest is set.
        Current = current ?? 0;
        Options = Enumerable.Range(0, count + 1)
            .Select(i => new GuestOption(i, i == 0 ? "Ortak" : i.ToString(Money.Turkish), i == Current))
            .ToList();
    }

    public int Current { get; }
    public IReadOnlyList<GuestOption> Options { get; }

    [RelayCommand]
    private void Choose(GuestOption? option)
    {
        if (option is not null)
        {
            Close(option.No);
        }
    }

    public override bool HandleText(string text)
    {
        if (text.Length == 1 && char.IsAsciiDigit(text[0]))
        {
            var n = text[0] - '0';
            // Options has count + 1 entries, so with count 5 the digit 7 returns false; with the
            // default 12 every digit fits.
            if (n < Options.Count)
            {
                Close(n);
                return true;
            }
        }

        return false;
    }
}

public sealed record GuestOption(int No, string Text, bool IsCurrent);
